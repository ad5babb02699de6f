/*
 * Re-runs an operation whenever it throws CpwPublicationChangedException, reporting each retry as
 * progress, and turns that exception into an IOException once retries run out; cancellation is
 * checked before every attempt.
 */
namespace Lanvevex;

public static class CpwPublicationRecovery
{
    public static async Task<T> Run<T>(Func<Task<T>> operation,IProgress<TransferProgress> progress,CancellationToken ct,int retries=3,Func<int,CancellationToken,Task>? wait=null)
    {
        for(int attempt=0;;attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try { return await operation(); }
            catch(CpwPublicationChangedException) when(attempt<retries)
            {
                // Waits grow 10, 20, 30 seconds with the default three retries, four attempts in
                // all; wait replaces Task.Delay when supplied.
                int seconds=10*(attempt+1);
                progress.Report(new($"Patch server changed. Retrying with a fresh file list in {seconds} seconds ({attempt+1}/{retries}).",0,0,false,false,"bytes",TransferStage.Preparing));
                if(wait!=null)await wait(seconds,ct);else await Task.Delay(TimeSpan.FromSeconds(seconds),ct);
            }
            catch(CpwPublicationChangedException)
            {
                throw new IOException("The patch server is still being updated. No mixed-version patch was installed. Wait for publication to finish, then retry Verify & repair.");
            }
        }
    }
}
