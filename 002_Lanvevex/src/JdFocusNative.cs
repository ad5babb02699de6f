/*
 * Runs a native focus-fire bridge for one game process. Update is called repeatedly and, at most
 * once every 500 ms and only while no call is in flight, starts a background Poll that enables
 * (operation 0) or disables (operation 3) the session. Send issues a one-off operation 2 command,
 * and Stop sends a final synchronous disable. Every call builds a Packet in Invoke and reaches
 * native code through RunFocus. RunFocus loads the bridge export once, and only when the
 * LANVEVEX_JD_FOCUS environment variable is exactly "1" and the DLL hash matches the copy beside
 * this executable.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Lanvevex;

public sealed record JdFocusOptions(
    bool Send,
    bool Party,
    bool Raid,
    int Scope,
    string[] Blocked)
{
    public bool Enabled => Send || Party || Raid;
    /// <summary>
    /// Send is left out of Flags; Party sets bit value 1 and Raid bit value 2, so both together
    /// give 3.
    /// </summary>
    public int Flags => (Party ? 1 : 0) | (Raid ? 2 : 0);
}

sealed class JdFocusNative(Process process)
{
    /// <summary>
    /// Read once when the type is initialized; with any other value every public method returns a
    /// status without touching native code.
    /// </summary>
    internal static readonly bool TransportEnabled =
    Environment.GetEnvironmentVariable("LANVEVEX_JD_FOCUS") == "1";
    private readonly Process process = process;
    private RunDelegate? run;
    /// <summary>
    /// Drawn from 1 to int.MaxValue - 1, so it is never zero; it is drawn again whenever the role
    /// changes.
    /// </summary>
    private uint nonce = (uint)System.Security.Cryptography.RandomNumberGenerator.GetInt32(1, int.MaxValue);
    /// <summary>
    /// busy is shared by Poll and Send so they never overlap; enabled remembers the last requested
    /// state so a disable is sent only after an enable; stopped is permanent.
    /// </summary>
    private int role; private bool enabled, busy, stopped; private DateTime next;
    /// <summary>
    /// Last Received value reported by the bridge; a different value means a new target selection.
    /// </summary>
    private uint received;
    /// <summary>
    /// Sequential layout that must match the native struct, with Blocked marshaled as an inline
    /// Unicode buffer of 4096 characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Packet
    {
        public uint Magic, Pid, Controller, Role, Operation, Flags, Nonce, Scope;
        public ulong Deadline;
        public int State;
        public uint Ready, LastSender, LastTarget, Received;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4096)]
        public string Blocked;
    }
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int RunDelegate(nint hwnd, ref Packet packet);
    private int RunFocus(nint hwnd, ref Packet packet)
    {
        if (!TransportEnabled) return -21;
        if (run == null)
        {
            // Never trust process discovery by filename alone: the DLL has to
            // come from this launcher's install and remain byte-for-byte
            // identical to the native code compiled with this build.
            var expected = Path.Combine(AppContext.BaseDirectory, "JdFocusBridge.dll");
            // The module path loaded in the game is preferred, otherwise the local copy is used;
            // either way its hash must equal the local copy or the call throws.
            var loaded = process.Modules.Cast<ProcessModule>().FirstOrDefault(m =>
                string.Equals(m.ModuleName, "JdFocusBridge.dll", StringComparison.OrdinalIgnoreCase))
                ?.FileName ?? expected;
            if (!string.Equals(JdMainProfile.Hash(loaded), JdMainProfile.Hash(expected), StringComparison.Ordinal))
                throw new InvalidOperationException("Focus bridge changed; restart the game.");
            // run is cached, so the load and hash check happen only on the first call.
            var library = NativeLibrary.Load(loaded);
            run = Marshal.GetDelegateForFunctionPointer<RunDelegate>(NativeLibrary.GetExport(library, "RunFocus"));
        }
        return run(hwnd, ref packet);
    }
    public void Update(JdCharacter? character, JdFocusOptions options, Action<string> status)
    {
        if (!TransportEnabled) { status(options.Enabled ? "Waiting for focus-fire server update." : "Focus fire disabled."); return; }
        if (stopped || busy || DateTime.UtcNow < next) return;
        var wanted = character is not null && options.Enabled;
        // When focus fire is neither wanted now nor enabled before, nothing is sent.
        if (!wanted && !enabled) { status("Focus fire disabled."); return; }
        // A new role gets a fresh nonce and resets the received counter; with no character the
        // last role and nonce stay, so the disable reaches the session that was enabled.
        if (character is not null && character.RoleId != role) { role = character.RoleId; nonce = (uint)System.Security.Cryptography.RandomNumberGenerator.GetInt32(1, int.MaxValue); received = 0; }
        // The throttle is set before the poll starts; Poll is not awaited, and its own catch
        // reports any failure.
        next = DateTime.UtcNow.AddMilliseconds(500); enabled = wanted;
        _ = Poll(character, options, status, (uint)(wanted ? 0 : 3));
    }
    private async Task Poll(JdCharacter? character, JdFocusOptions options, Action<string> status, uint operation)
    {
        busy = true;
        try
        {
            // With no character, the stored role is used so the disable matches the enabled
            // session.
            var reply = await Invoke(character?.RoleId ?? role, options, operation);
            status(operation == 3 ? "Focus fire disabled." :
                reply.Result != 2 ? "Focus-fire client unavailable." :
                reply.Packet.Ready == 0 ? "Waiting for focus-fire server update." : "Focus fire ready.");
            // Received works as a counter, so each new selection is logged exactly once.
            if (reply.Packet.Received != received)
            {
                received = reply.Packet.Received;
                JdMainOverlay.Log($"Focus target selected: sender={reply.Packet.LastSender} target={(int)reply.Packet.LastTarget}");
            }
        }
        catch (Exception error)
        {
            JdMainOverlay.Log($"Focus fire: {error.GetType().Name}");
            status("Focus-fire client unavailable.");
        }
        finally { busy = false; }
    }
    private async Task<(int Result, Packet Packet)> Invoke(int role, JdFocusOptions options, uint operation)
    {
        var packet = new Packet
        {
            Pid = (uint)process.Id,
            Role = (uint)role,
            Operation = operation,
            Flags = (uint)options.Flags,
            Nonce = nonce,
            Scope = (uint)options.Scope,
            Blocked = string.Join("\n", options.Blocked)
        };
        // The window handle is read before switching threads; the lambda passes the captured
        // packet by ref and returns it with whatever the native call wrote.
        var window = process.MainWindowHandle;
        return await Task.Run(() => (RunFocus(window, ref packet), packet));
    }

    public async Task<string> Send(JdCharacter character, JdFocusOptions options)
    {
        if (!TransportEnabled) return "Waiting for focus-fire server update.";
        // A running poll or send makes this return at once instead of waiting.
        if (!options.Send || busy) return "Focus-fire client unavailable.";
        busy = true;
        try
        {
            var (result, packet) = await Invoke(character.RoleId, options, 2);
            // -21 is also what RunFocus returns when the transport is off.
            return result switch
            {
                -21 => "Waiting for focus-fire server update.",
                -22 => "Wait one second before sending focus fire.",
                -23 => "Select a target first.",
                2 => "Focus-fire command sent.",
                _ => "Focus-fire client unavailable."
            };
        }
        finally { busy = false; }
    }

    /// <summary>
    /// Setting stopped first makes later Update calls return early; a disable goes out only if the
    /// last poll enabled the session, and any failure is swallowed.
    /// </summary>
    public void Stop()
    {
        stopped = true;
        if (!enabled) return;
        enabled = false;
        try
        {
            var packet = new Packet
            {
                Pid = (uint)process.Id, Role = (uint)role,
                Operation = 3, Nonce = nonce, Blocked = ""
            };
            RunFocus(process.MainWindowHandle, ref packet);
        }
        catch { }
    }
}
