/*
 * Passes card swap requests to the native bridge one at a time: a one-permit semaphore queues
 * callers, and the blocking native call runs on a thread-pool thread. Request fields the caller
 * leaves unset are sent as zero.
 */
using System.Runtime.InteropServices;
namespace Lanvevex;

static class JdCardNative
{
    static readonly SemaphoreSlim Gate = new(1, 1);

    [DllImport("JdCardBridge.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int RunSwap(nint hwnd, ref Request request);

    internal static async Task<int> Swap(nint window, Request request)
    {
        await Gate.WaitAsync();
        try { return await Task.Run(() => RunSwap(window, ref request)); }
        finally { Gate.Release(); }
    }

    internal struct Request
    {
        public uint Magic, Pid, Controller, Role;
        public int SourceKind, Source, Target, TemplateId;
        public ulong SourcePointer, TargetPointer, Deadline;
        public int State;
    }
}
