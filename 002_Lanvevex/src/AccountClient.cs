/*
 * Reports what a recorded game client process is doing, and persists notification preferences.
 * AccountClientSession.Read first confirms the process is still the one recorded, by matching its
 * start time and executable path. For the main game on the "live" branch, it reads the character
 * and zone from process memory. For other games, it combines a memory snapshot with the process's
 * network connections, which are matched against a server catalog. The build-support result and
 * the catalog are cached on the session object across calls. Label then folds many states into one
 * summary string.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanvevex;

/// <summary>
/// Pid, StartTicks and Executable together identify one process run; the JsonIgnore caches are
/// rebuilt after deserialization.
/// </summary>
public sealed record AccountClientSession(string AccountId, string GameId, string Branch, int Pid, long StartTicks, string Executable) {
    [JsonIgnore] public bool? Supported { get; set; }
    [JsonIgnore] public PresenceServerCatalog? ServerCatalog { get; set; }

    public AccountClientState Read() {
        try {
            using var process = Process.GetProcessById(Pid);
            // Start-time ticks catch a reused pid now owned by another process, which is then
            // reported as not alive.
            if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != StartTicks)
                return new AccountClientState(false, false, null, null, null);
            if (!string.Equals(process.MainModule?.FileName, Executable, StringComparison.OrdinalIgnoreCase))
                return new AccountClientState(false, false, null, null, null);
            if (GameId != JdMainProfile.GameId) {
                // With ??=, the hash and support check run once per session object, and a false
                // result stays cached.
                Supported ??= OtherGamePresence.Supports(GameId, JdMainProfile.Hash(Executable));
                if (!Supported.GetValueOrDefault())
                    return new AccountClientState(true, false, null, L.T("Zone detection unavailable for this client build."), null, null, GameId);
                using var observed = new JdProcessMemory(Pid);
                var state = OtherGamePresence.Read(GameId, observed, process.MainModule!.BaseAddress.ToInt64());
                if (!state.Online) return state;
                var connections = PresenceServerCatalog.Connections(Pid);
                // Memory says online but no connections were found, so this poll reports offline.
                if (connections.Count == 0) return new AccountClientState(true, false, null, null, null, null, GameId);
                ServerCatalog ??= new(GameId, Executable);
                var server = ServerCatalog.Connected(connections);
                // A second snapshot, compared by record value equality, must match the first; if
                // memory changed while connections were sampled, the poll reports offline rather
                // than mixing the two.
                if (OtherGamePresence.Read(GameId, observed, process.MainModule!.BaseAddress.ToInt64()) != state)
                    return new AccountClientState(true, false, null, null, null, null, GameId);
                // Example: memory zone 3 and server zone 3 give ServerName null; memory zone null
                // and server zone 5 give Zone 5 plus that server's name.
                return state with {
                    Zone = state.Zone ?? server?.Zone,
                    ServerName = state.Zone is not null && state.Zone == server?.Zone ? null : server?.Name
                };
            }
            // Main-game branches other than "live" count as alive but offline, with no message.
            if (Branch != "live") return new AccountClientState(true, false, null);
            Supported ??= JdMainProfile.Allows(GameId, Branch, JdMainProfile.Hash(Executable));
            if (!Supported.GetValueOrDefault())
                return new AccountClientState(true, false, null, L.T("Zone detection unavailable for this client build."), null, null, JdMainProfile.GameId);
            using var memory = new JdProcessMemory(Pid);
            var baseAddress = process.MainModule!.BaseAddress.ToInt64();
            var reader = new JdCharacterReader(memory, baseAddress);
            if (!reader.TryRead(out var character))
                return new AccountClientState(true, false, null, L.T("Waiting for an in-game character to detect the zone."), null, null, JdMainProfile.GameId);
            var session = new JdSessionReader(memory, baseAddress);
            return session.TryReadZone(character, out var zone)
                ? new AccountClientState(true, true, zone, null, new JdServerCatalog(Executable).Name(zone), character.Name, JdMainProfile.GameId)
                : new AccountClientState(true, true, null, L.T("Online; zone could not be read."), null, character.Name, JdMainProfile.GameId);
        } catch (ArgumentException) {
            // GetProcessById throws this when no process has the pid, so the client counts as
            // gone.
            return new AccountClientState(false, false, null);
        } catch (InvalidOperationException) {
            // Thrown when the process exits between calls, so it counts as gone.
            return new AccountClientState(false, false, null);
        } catch (System.ComponentModel.Win32Exception) {
            // Access denied to the process or its modules: the client is still running, but its
            // zone cannot be read.
            return new AccountClientState(true, false, null, L.T("Client process access unavailable; zone cannot be detected."), null, null, GameId);
        } catch (IOException) {
            return new AccountClientState(true, false, null, null, null, null, GameId);
        } catch (UnauthorizedAccessException) {
            return new AccountClientState(true, false, null, L.T("Client process access unavailable; zone cannot be detected."), null, null, GameId);
        }
    }

    /// <summary>
    /// Example: two alive states, both online, with zones 4 and 2, give "&lt;online&gt; [2, 4]
    /// (2)". If none are alive, the result is an empty string.
    /// </summary>
    public static string Label(IEnumerable<AccountClientState> states) {
        var live = states.Where(s => s.Alive).ToArray();
        if (live.Length == 0) return "";
        var text = live.Any(s => s.Online) ? $"<{L.T("online")}>" : $"<{L.T("client running")}>";
        var zones = live.Where(s => s.Online && s.Zone is not null).Select(s => s.Zone!.Value).Distinct().Order().ToArray();
        if (zones.Length > 0) text += $" [{string.Join(", ", zones)}]";
        if (live.Length > 1) text += $" ({live.Length})";
        return text;
    }
}

public sealed class NotificationPreferences {
    public bool Enabled { get; set; } = true;
    public bool LauncherWindows { get; set; } = true;
    public bool GameWindows { get; set; } = true;
    public bool MessageWindows { get; set; } = true;
    /// <summary>Kept with the other choices; the settings dialog carries it over unchanged.</summary>
    public bool GlobalNotices { get; set; } = true;
    /// <summary>
    /// Keys with neither prefix fall back to MessageWindows; when Enabled is false, every key is
    /// blocked.
    /// </summary>
    public bool WindowsAllowed(string key) => Enabled && (key.StartsWith("launcher:") ? LauncherWindows : key.StartsWith("game:") ? GameWindows : MessageWindows);

    public static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANVEVEX", "Launcher", "notifications.json");

    public static NotificationPreferences Load() {
        // A missing or unreadable file, bad JSON, or a JSON null all yield the defaults, which are
        // all true.
        try { return JsonSerializer.Deserialize<NotificationPreferences>(File.ReadAllText(FilePath)) ?? new(); }
        catch { return new(); }
    }
}

/// <summary>
/// Stores the Message Centre preferences. Saves run off the UI thread; closing waits for the last
/// one so a change made just before exit is not lost (a failed one was already shown).
/// </summary>
public sealed class NoticeController {
    /// <summary>
    /// Holds only the latest save; each update replaces it, so earlier saves are not awaited here.
    /// </summary>
    Task saving = Task.CompletedTask;
    public Task InitializeAsync() => saving;
    public Task UpdatePreferencesAsync(NotificationPreferences preferences) => saving = Task.Run(() => SafeFiles.AtomicJson(NotificationPreferences.FilePath, preferences));
    /// <summary>
    /// The empty continuation absorbs a faulted save, so closing never throws for it.
    /// </summary>
    public ValueTask CloseAsync() => new(saving.ContinueWith(_ => { }, TaskScheduler.Default));
}

public sealed record SavedTransfer(string GameId, string Parent, string Archive, AutomaticGameUpdate Target, bool Verify = false, string? Language = null, string? Destination = null);
