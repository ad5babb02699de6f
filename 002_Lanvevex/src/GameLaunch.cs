/*
 * Builds the start info for a game executable, with its catalog arguments, an optional language
 * and, where the game supports a password, credentials. It then starts the process. If Windows
 * refuses with error 740 (elevation required), it retries once with a shell-executed "runas" copy.
 */
using System.Diagnostics;
using System.IO;
namespace Lanvevex;

public static class GameLaunch {
    public static ProcessStartInfo PrepareElevated(ProcessStartInfo original) {
        // Verb "runas" takes effect only with UseShellExecute true. Only the file, working
        // directory and arguments are carried over.
        var result = new ProcessStartInfo(original.FileName) { WorkingDirectory = original.WorkingDirectory, UseShellExecute = true, Verb = "runas" };
        foreach (var argument in original.ArgumentList) result.ArgumentList.Add(argument);
        return result;
    }

    public static Process? Start(ProcessStartInfo info, Action? requestingElevation = null, Func<ProcessStartInfo, Process?>? start = null) {
        // The start function can be replaced, and defaults to Process.Start.
        start ??= Process.Start;
        try { return start(info); }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 740) {
            requestingElevation?.Invoke();
            var elevated = PrepareElevated(info);
            try { return start(elevated); }
            finally { elevated.ArgumentList.Clear(); }
        }
    }

    /// <summary>
    /// Uses the first catalog default game.
    /// </summary>
    public static ProcessStartInfo Prepare(string executable, string username, string password) => Prepare(GameCatalog.Defaults[0], executable, username, password);

    public static ProcessStartInfo Prepare(GameProfile game, string executable, string username, string password, string? language = null) {
        // Empty values and values containing null characters are rejected.
        if (game.SupportsPassword && (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password) || username.Contains('\0') || password.Contains('\0'))) throw new ArgumentException("Invalid game credentials.");
        ClientPathCompatibility.Validate(game, Path.GetDirectoryName(Path.GetFullPath(executable))!);
        var full = Path.GetFullPath(executable);
        var result = new ProcessStartInfo(full) { WorkingDirectory = Path.GetDirectoryName(full), UseShellExecute = false };
        // A requested language drops every existing "lang:" argument. Only seiya-reborn gets a
        // replacement, so other games end up with none.
        foreach (var argument in game.Arguments) if (language is null || !argument.StartsWith("lang:", StringComparison.OrdinalIgnoreCase)) result.ArgumentList.Add(argument);
        if (language is not null) {
            if (!GameLanguages.For(game).Any(l => l.Code == language)) throw new ArgumentException("Unsupported game language.");
            if (game.Id == "seiya-reborn") result.ArgumentList.Add("lang:" + language);
        }
        if (game.SupportsPassword) {
            result.ArgumentList.Add("user:" + username);
            result.ArgumentList.Add("pwd:" + password);
        }
        return result;
    }
}
