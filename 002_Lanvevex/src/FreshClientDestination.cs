namespace Lanvevex;

/// <summary>The folder a freshly installed client goes into, and the move of the staged client into it.</summary>
public static class FreshClientDestination
{
    /// <summary>
    /// Returns the full path of a folder that is absent or empty and is no drive root or system
    /// folder. With downloading set it may also hold the launcher's own .lanvevex-downloads cache,
    /// which a queued download keeps under its target until the client is installed.
    /// </summary>
    public static string Validate(string folder, bool downloading)
    {
        var target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        if (File.Exists(target)) throw new IOException("Choose an empty installation folder. A file already has this name.");
        if (!Directory.Exists(target)) return target;
        if (Directory.EnumerateFileSystemEntries(target).Any(entry => !downloading || !Path.GetFileName(entry).Equals(".lanvevex-downloads", StringComparison.OrdinalIgnoreCase)))
            throw new IOException("Choose an empty installation folder. The selected folder already contains files.");
        // Inspect refuses drive roots, system and profile folders and links.
        InstallationFiles.Inspect(target);
        return target;
    }
    /// <summary>
    /// An absent target is the staging folder renamed. An existing one (it may hold the download
    /// cache, whose lock file is open) receives the staged entries one by one; a failure moves the
    /// ones already moved back, so the target never shows part of a client.
    /// </summary>
    public static void Commit(string staging, string target)
    {
        target = Validate(target, true);
        if (!Directory.Exists(target)) { Directory.Move(staging, target); return; }
        var moved = new List<(string From, string To)>();
        try
        {
            foreach (var entry in Directory.GetFileSystemEntries(staging))
            {
                var to = SafeFiles.Under(target, Path.GetFileName(entry));
                if (Directory.Exists(entry)) Directory.Move(entry, to); else File.Move(entry, to);
                moved.Add((entry, to));
            }
        }
        catch
        {
            foreach (var (from, to) in moved) { if (Directory.Exists(to)) Directory.Move(to, from); else File.Move(to, from); }
            throw;
        }
        Directory.Delete(staging);
    }
}
