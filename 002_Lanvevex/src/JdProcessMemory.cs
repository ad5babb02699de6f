/*
 * Implements IJdMemory with Win32 ReadProcessMemory on a process handle that the constructor opens
 * once and Dispose releases.
 */
using System.ComponentModel; using System.Runtime.InteropServices; using Microsoft.Win32.SafeHandles;
namespace Lanvevex;
/// <summary>Read-only access limited to process queries and memory reads.</summary>
public sealed class JdProcessMemory : IJdMemory, IDisposable {
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadProcessMemory(SafeProcessHandle process, nint address, [Out] byte[] buffer, nuint size, out nuint read);
    private readonly SafeProcessHandle handle;
    public JdProcessMemory(int pid) {
        // Only PROCESS_VM_READ (0x10) and PROCESS_QUERY_INFORMATION (0x400) are requested. On
        // failure the invalid handle is disposed and a Win32Exception carrying the last error is
        // thrown.
        handle = OpenProcess(0x00000010u | 0x00000400u, false, pid);
        if (handle.IsInvalid) {
            int error = Marshal.GetLastWin32Error(); handle.Dispose(); throw new Win32Exception(error);
        }
    }
    /// <summary>
    /// A partial read counts as failure, because the byte count must equal the buffer length.
    /// </summary>
    public bool Read(long address, byte[] buffer) =>
        ReadProcessMemory(handle, (nint)address, buffer, (nuint)buffer.Length, out nuint read) && (nint)read == buffer.Length;
    public void Dispose() => handle.Dispose();
}
