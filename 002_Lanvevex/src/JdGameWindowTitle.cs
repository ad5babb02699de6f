/*
 * Prefixes a game window's caption with server, character and level, and can put the original
 * caption back. On the first Update for a window owned by the expected process, the original comes
 * from a JSON cache keyed by pid and start time, or else it is read from the window and saved. The
 * cache keeps a restarted helper from treating its own prefixed caption as the original. Each
 * successful write is recorded in lastWritten and saved, and Restore puts the original back only
 * while the window still shows that exact text.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Lanvevex;

public sealed class JdGameWindowTitle(int pid, long startTicks)
{
    /// <summary>
    /// A cache file holding only a JSON string is also accepted, and that string is taken as the
    /// original caption.
    /// </summary>
    private sealed record CaptionState(string Original, string? LastWritten);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(
        nint window, out int pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextW(nint window, StringBuilder text, int capacity);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessageTimeoutW(nint window, uint message,
        nint parameter, string text, uint flags, uint timeout, out nint result);

    private string? original;
    private string? lastWritten;
    private nint window;

    /// <summary>
    /// The start ticks keep a reused pid from picking up another process's cache.
    /// </summary>
    private string CachePath => Path.Combine(
        JdAssistantStore.DefaultRoot, "window-titles", $"{pid}-{startTicks}.json");
    private void SaveState()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
        File.WriteAllText(CachePath, JsonSerializer.Serialize(new CaptionState(original!, lastWritten)));
    }

    /// <summary>
    /// Example: server "S1", character "Ann", level 5, format "Level {0}", original "Game" gives
    /// "S1 | Ann | Level 5 | Game"; a whitespace server or an empty character is skipped.
    /// </summary>
    public static string Compose(
        string original, string server, string character, int? level,
        bool showServer, bool showCharacter, bool showLevel, string levelFormat)
    {
        var parts = new List<string>();
        if (showServer && !string.IsNullOrWhiteSpace(server)) parts.Add(server);
        if (showCharacter && !string.IsNullOrEmpty(character)) parts.Add(character);
        if (showLevel && level is not null) parts.Add(string.Format(levelFormat, level));
        parts.Add(original);
        return string.Join(" | ", parts);
    }

    public void Update(
        nint target, JdCharacter? character, int? level,
        bool server, bool name, bool showLevel, string serverLabel = "")
    {
        try
        {
            if (target == nint.Zero) return;
            GetWindowThreadProcessId(target, out var ownerPid);
            // Windows that belong to other processes are ignored.
            if (ownerPid != pid) return;
            window = target;
            if (original is null)
            {
                if (File.Exists(CachePath) && new FileInfo(CachePath).Length <= 4096)
                {
                    var raw = File.ReadAllText(CachePath);
                    if (raw.TrimStart().StartsWith('"')) original = JsonSerializer.Deserialize<string>(raw);
                    else if (JsonSerializer.Deserialize<CaptionState>(raw) is { } state)
                    {
                        original = state.Original;
                        lastWritten = state.LastWritten;
                    }
                }
                if (original is null)
                {
                    original = Read(target);
                    SaveState();
                }
            }
            // No character, or all three options off, restores the original caption.
            if (character is null || (!server && !name && !showLevel))
            {
                Restore();
                return;
            }
            var next = Compose(original, serverLabel, character.Name, level, server,
                name, showLevel, L.T("Level {0}"));
            // Skipping a caption that already matches avoids sending the same text again on every
            // call.
            if (Read(target) == next) return;
            // WM_SETTEXT is sent with SMTO_ABORTIFHUNG and a 100 ms timeout so a hung window
            // cannot block; a nonzero return means the message completed.
            if (SendMessageTimeoutW(target, 0x000C, nint.Zero, next,
                0x0002, 100, out _) != nint.Zero)
            { lastWritten = next; SaveState(); }
        }
        catch (Exception error) { JdMainOverlay.Log($"Window title update failed: {error.GetType().Name}"); }
    }

    public void Restore()
    {
        try
        {
            if (window == nint.Zero || original is null || lastWritten is null) return;
            GetWindowThreadProcessId(window, out var ownerPid);
            // A caption changed by something else since the last write is left alone.
            if (ownerPid == pid && Read(window) == lastWritten &&
                SendMessageTimeoutW(window, 0x000C, nint.Zero, original,
                    0x0002, 100, out _) != nint.Zero)
            { lastWritten = null; SaveState(); }
        }
        catch { }
    }

    private static string Read(nint window)
    {
        var text = new StringBuilder(1024);
        // At most 1023 characters are read, because the capacity includes the terminator.
        GetWindowTextW(window, text, text.Capacity);
        return text.ToString();
    }
}
