/*
 * Holds a machine-wide named mutex so only one launcher runs at a time; TryAcquire returns null
 * while another holder owns it, and Dispose releases it.
 */
using System.Threading;

namespace Lanvevex;

sealed class LauncherInstance : IDisposable
{
    private readonly Mutex mutex;
    private LauncherInstance(Mutex mutex) => this.mutex = mutex;
    public static LauncherInstance? TryAcquire()
    {
        Mutex? mutex = null;
        try
        {
            mutex = new Mutex(false, @"Global\LANVEVEX.Launcher.SingleInstance");
            bool acquired;
            try { acquired = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { acquired = true; }
            if (acquired) return new LauncherInstance(mutex);
            mutex.Dispose();
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            mutex?.Dispose();
            return null;
        }
        catch
        {
            mutex?.Dispose();
            throw;
        }
    }
    public void Dispose() { mutex.ReleaseMutex(); mutex.Dispose(); }
}
