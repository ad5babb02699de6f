using System.Runtime.InteropServices;

namespace Lanvevex;

/// <summary>
/// The native call blocks, so it runs on the thread pool.
/// </summary>
internal static class JdStarNative
{
    internal struct Request { public uint Magic; public uint Pid; public uint Controller; public uint Role; public int SourceKind; public int Source; public int Target; public int TemplateId; public ulong SourcePointer; public ulong TargetPointer; public ulong Deadline; public int State; public int Constellation; public int Slot; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 112)] public byte[] Essence; }
    [DllImport("JdStarBridge.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int RunSwap(nint window, ref Request request);
    /// <summary>
    /// The request is copied into the closure, so anything the native side writes back is never
    /// seen by the caller.
    /// </summary>
    internal static Task<int> Swap(nint window, Request request) => Task.Run(() => RunSwap(window, ref request));
}
