/*
 * Sends an in-game notice for a finished preset through a native chat bridge and reports timing.
 * Message picks a localized text; PresetFinished removes control characters and carets, truncates
 * to fit the 256-character buffer, and calls RunChat on a thread-pool thread under
 * JdNativeTiming.Measure. The lambda captures request itself, so numeric fields the native side
 * writes back are read afterward as timing spans. Any exception is logged and turned into -100.
 */
using System.Runtime.InteropServices;

using System.Diagnostics;

namespace Lanvevex;

static class JdChatNative
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct Request
    {
        public uint Magic, Pid, Controller, Role;
        public int SourceKind, Source, Target, TemplateId;
        public ulong SourcePointer, TargetPointer, Deadline;
        public int State;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Text;
    }

    [DllImport("JdChatBridge5.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int RunChat(nint window, ref Request request);

    /// <summary>
    /// Stars takes precedence over cards; with both false the text is "initiated" whatever error
    /// holds. For example, cards true with a null error gives "Card preset \"X\" applied."; the
    /// error is localized too.
    /// </summary>
    internal static string Message(bool cards, string name, string? error, bool stars = false)
    {
        if (cards || stars)
            return string.Format(L.T(stars ? error == null ? "Star preset \"{0}\" applied." : "Star preset \"{0}\" stopped: {1}" : (error == null ? cards ? "Card preset \"{0}\" applied." : "Gear preset \"{0}\" applied." : cards ? "Card preset \"{0}\" stopped: {1}" : "Gear preset \"{0}\" stopped: {1}")), name, error == null ? "" : L.T(error));
        return string.Format(L.T("Gear preset \"{0}\" initiated."), name);
    }

    internal static async Task<int> PresetFinished(Process process, JdCharacter character, string name, bool cards, string? error = null, bool stars = false)
    {
        try
        {
            string text = Message(cards, name, error, stars);
            text = new string(text.Where(c => !char.IsControl(c) && c != '^').ToArray());
            // 254 characters leave room within the 256-character field for the terminator.
            if (text.Length > 254) text = text.Substring(0, 254);
            var request = new Request { Pid = (uint)process.Id, Role = (uint)character.RoleId, Text = text };
            var window = process.MainWindowHandle;
            int result = await Task.Run(() => JdNativeTiming.Measure("chat", () => RunChat(window, ref request)));
            // Emitted only when the returned start is nonzero and the end is not before it.
            if (request.SourcePointer != 0 && request.TargetPointer >= request.SourcePointer) JdNativeTiming.Sink?.Invoke(new("chat.game-thread", (long)request.SourcePointer, (long)request.TargetPointer, result));
            var sink = JdNativeTiming.Sink;
            // Deadline is a start time and Source, Target and TemplateId are consecutive
            // durations: 1000, 5, 20, 3 give install 1000–1005, wait 1005–1025, unhook 1025–1028.
            if (sink != null && request.Deadline > 0)
            {
                long start = (long)request.Deadline;
                sink(new("chat.install-hook", start, start + request.Source, result)); start += request.Source;
                sink(new("chat.wait", start, start + request.Target, result)); start += request.Target;
                sink(new("chat.unhook", start, start + request.TemplateId, result));
            }
            JdMainOverlay.Log("pid=" + process.Id + " preset notification code=" + result);
            return result;
        }
        catch (Exception ex)
        {
            JdMainOverlay.Log("Preset notification failed: " + ex.GetType().Name);
            return -100;
        }
    }
}
