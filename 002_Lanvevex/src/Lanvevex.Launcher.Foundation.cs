/*
 * Holds the launcher's saved settings, the catalogue of four supported games, and path-safety
 * helpers for reading game installations. GameCatalog.Load reads a JSON catalogue, checks it
 * against the built-in IDs, and validates each relative path through SafeFiles.Relative. Detect
 * scans a parent folder two levels deep and keeps the folders that Matches accepts. Matches picks
 * the right resource folder and requires an executable and .pck files; for jd- games it also reads
 * the patcher's updateserver.txt to tell sibling games apart. Every installation path goes through
 * SafeFiles.Under, which rejects paths that leave the root or pass through reparse points.
 */
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows.Media;
namespace Lanvevex
{
    /// <summary>
    /// Mutable user choices; Clients starts as an empty list and Branch as "live", so neither is
    /// null on a new instance.
    /// </summary>
    public sealed class GameSettings
    {
        public string? Selected { get; set; }
        public string? Archive { get; set; }
        public string? Patch { get; set; }
        public string? Language { get; set; }
        public string? Executable { get; set; }
        public bool AutoCompact { get; set; }
        public bool AssistantEnabled { get; set; }
        public List<string> Clients { get; set; } = [];
        public string Branch { get; set; } = "live";
    }
    /// <summary>
    /// Equality and hashing use only Id, compared ordinally, so two profiles with the same Id are
    /// equal even if other fields differ. The JsonIgnore members are presentation state and are not
    /// part of the catalogue file.
    /// </summary>
    public sealed record GameProfile(string Id, string Name, string Folder, string[] Executables, string ResourceFolder, string[] Arguments,
        bool SupportsPassword, string LegacyPatcher, string LegacyHost, string DownloadUrl = "", string ManifestUrl = "", string PublicKeyPem = "") : INotifyPropertyChanged
    {
        [JsonIgnore]
        public ImageSource? Artwork => PlatformPresentation.Artwork(Id);
        [JsonIgnore]
        public ImageSource? Icon => PlatformPresentation.GameIcon(Id);
        bool hasClient;
        [JsonIgnore]
        public bool HasClient { get => hasClient; set { if (hasClient != value) { hasClient = value; PropertyChanged?.Invoke(this, new(nameof(HasClient))); } } }
        LanguageOption? clientLanguageBadge;
        [JsonIgnore]
        public LanguageOption? ClientLanguageBadge { get => clientLanguageBadge; set { if (clientLanguageBadge != value) { clientLanguageBadge = value; PropertyChanged?.Invoke(this, new(nameof(ClientLanguageBadge))); } } }
        string libraryStatus = "Not installed";
        [JsonIgnore]
        public string LibraryStatus { get => libraryStatus; set { if (libraryStatus != value) { libraryStatus = value; PropertyChanged?.Invoke(this, new(nameof(LibraryStatus))); } } }
        public event PropertyChangedEventHandler? PropertyChanged;
        public bool Equals(GameProfile? other) => other is not null && StringComparer.Ordinal.Equals(Id, other.Id);
        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Id);
    }
    public static class GameCatalog
    {
        /// <summary>
        /// Executables are listed in order of preference, because Executable returns the first one
        /// that exists. LegacyHost is the text Matches looks for in updateserver.txt.
        /// </summary>
        public static readonly GameProfile[] Defaults =
        [
            new("jd-reborn", "Jade Dynasty Reborn", "2251", ["element/elementclient64.exe", "element/elementclient.exe"],
                "element", ["game:cpw","console:1","server:testnew"], true, "patcher/patcher.exe", "jd-patch.example",
                "https://downloads.example/jd/JadeDynastyReborn_Dharma.rar"),
            new("jd-classic", "Jade Dynasty Classic", "JDRClassic", ["element/elementclient.exe"], "element",
                ["game:cpw","console:1","server:Classic"], true, "patcher/patcher.exe", "patch-b.example",
                "https://downloads.example/classic/JDRClassicSunstrider.rar"),
            new("seiya-reborn", "Saint Seiya Reborn", "SSORebornv3", ["element/bin/seiya.exe","bin/seiya.exe"], "package",
                [], false, "launcher.exe", "seiya-patch.example", "https://downloads.example/seiya/SSORebornv3.rar"),
            new("swordsman-reborn", "Swordsman Reborn", "SwordsmanReborn", ["element/bin/xajh.exe","bin/xajh.exe"],
                "element/package", ["console:1"], true, "patcher/patcher.exe", "swordsman-patch.example",
                "https://downloads.example/swordsman/SwordsmanReborn.rar")
        ];
        /// <summary>
        /// Any ID outside the four gives an empty string, and UsePatchFallback rejects an empty
        /// patch URL.
        /// </summary>
        public static string PatchSource(GameProfile game) => game.Id switch
        {
            "jd-reborn" => "http://patch-a.example/",
            "jd-classic" => "http://patch-b.example/",
            "swordsman-reborn" => "http://swordsman-patch.example/",
            "seiya-reborn" => "http://seiya-patch.example/",
            _ => "",
        };
        /// <summary>
        /// Reads the URL from Defaults rather than from the given profile, so a loaded catalogue
        /// cannot change it; an unknown ID gives "".
        /// </summary>
        public static string ArchiveSource(GameProfile game) => Defaults.FirstOrDefault(g => g.Id == game.Id)?.DownloadUrl ?? "";
        /// <summary>
        /// Matches runs in non-strict mode, so a jd-classic folder without updateserver.txt still
        /// qualifies, provided the legacy patcher exists under root.
        /// </summary>
        public static bool UsePatchFallback(GameProfile game, string root, string patchUrl)
            => root is not null && !string.IsNullOrWhiteSpace(patchUrl)
            && Matches(game, root, false) && File.Exists(SafeFiles.Under(root, game.LegacyPatcher));
        public static GameProfile[] Load(string path)
        {
            // With no catalogue file, the built-in profiles are used unchanged.
            if (!File.Exists(path))
                return Defaults;
            var games = JsonSerializer.Deserialize<GameProfile[]>(File.ReadAllText(path))
                ?? throw new InvalidDataException("Empty game catalogue.");
            // Exactly four entries with distinct IDs, all taken from Defaults, means the file must
            // be a reordering of the four built-in games.
            if (games.Length != 4 || games.Select(g => g.Id).Distinct().Count() != 4
                || games.Any(g => !Defaults.Any(d => d.Id == g.Id)))
                throw new InvalidDataException("Catalogue must contain the four LANVEVEX game IDs.");
            foreach (var g in games)
            {
                // Relative is called only for its checks: one unsafe path throws
                // InvalidDataException and rejects the whole catalogue.
                foreach (var e in g.Executables)
                    SafeFiles.Relative(e);
                SafeFiles.Relative(g.ResourceFolder);
                SafeFiles.Relative(g.LegacyPatcher);
            }
            // The swordsman and seiya entries are replaced by their defaults, so only the jd-
            // profiles can be customised; the file's order is kept.
            return [.. games.Select(g => g.Id is "swordsman-reborn" or "seiya-reborn" ? Defaults.Single(d => d.Id == g.Id) : g)];
        }
        public static string? Executable(GameProfile game, string root)
            => game.Executables.Select(e => SafeFiles.Under(root, e)).FirstOrDefault(File.Exists);
        /// <summary>
        /// Detects the older Swordsman layout, where xajh.exe sits in bin/ and not in element/bin/.
        /// </summary>
        public static bool LegacySwordsman(GameProfile game, string root)
            => game.Id == "swordsman-reborn"
            && !File.Exists(SafeFiles.Under(root, "element/bin/xajh.exe"))
            && File.Exists(SafeFiles.Under(root, "bin/xajh.exe"));
        /// <summary>
        /// Example: a seiya install with element/bin/seiya.exe uses element/package, not package; a
        /// legacy Swordsman install uses package, not element/package.
        /// </summary>
        public static string ResourceDirectory(GameProfile game, string root) => game.Id switch
        {
            "seiya-reborn" when File.Exists(SafeFiles.Under(root, "element/bin/seiya.exe")) => "element/package",
            _ => LegacySwordsman(game, root) ? "package" : game.ResourceFolder,
        };
        public static bool Matches(GameProfile game, string root, bool strict = true)
        {
            try
            {
                // Works on a copy made with "with", so the caller's profile keeps its catalogue
                // ResourceFolder.
                game = game with { ResourceFolder = ResourceDirectory(game, root) };
                if (Executable(game, root) is null
                    || !Directory.Exists(SafeFiles.Under(root, game.ResourceFolder)))
                    return false;
                // Only the top level of the resource folder is searched for .pck files.
                if (!Directory.EnumerateFiles(SafeFiles.Under(root, game.ResourceFolder), "*.pck").Any())
                    return false;
                if (game.Id.StartsWith("jd-", StringComparison.Ordinal))
                {
                    string file = Path.Combine(root, "patcher", "server", "updateserver.txt");
                    if (File.Exists(file))
                    {
                        byte[] bytes = File.ReadAllBytes(file);
                        // An FF FE byte-order mark means UTF-16 little-endian; otherwise the bytes
                        // are decoded as UTF-8.
                        string text = bytes.Length > 1 && bytes[0] == 0xff && bytes[1] == 0xfe
                            ? System.Text.Encoding.Unicode.GetString(bytes) : System.Text.Encoding.UTF8.GetString(bytes);
                        // A match on this game's own host is accepted even in strict mode; a match
                        // on another game's host rules the folder out.
                        if (text.Contains(game.LegacyHost, StringComparison.OrdinalIgnoreCase))
                            return true;
                        if (Defaults.Where(g => g.Id != game.Id).Any(g => text.Contains(g.LegacyHost, StringComparison.OrdinalIgnoreCase)))
                            return false;
                    }
                    // When the file settles nothing, strict mode accepts only jd-reborn with
                    // element/elementclient64.exe. Example: jd-classic without updateserver.txt
                    // fails in strict mode but passes in non-strict mode.
                    if (strict)
                        return game.Id == "jd-reborn" && File.Exists(Path.Combine(root, "element", "elementclient64.exe"));
                }
                return true;
            }
            catch (InvalidDataException) { return false; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (ArgumentException) { return false; }
        }
        public static IEnumerable<string> Detect(GameProfile game, string parent)
        {
            if (!Directory.Exists(parent))
                yield break;
            var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint, RecurseSubdirectories = false };
            // The set compares case-insensitively, so a folder reached twice is checked only once.
            var first = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Path.GetFullPath(parent) };
            foreach (var folder in Directories(parent))
                first.Add(folder);
            // Loops over a ToArray snapshot, because adding to a HashSet while enumerating it
            // would throw; this adds the grandchildren.
            foreach (var folder in first.ToArray())
                foreach (var child in Directories(folder))
                    first.Add(child);
            // Results are produced lazily, and each candidate uses strict Matches.
            foreach (var folder in first)
                if (Matches(game, folder))
                    yield return folder;
            // Skips reparse points and inaccessible entries, and returns an empty array on I/O or
            // permission errors so one bad folder does not stop the scan.
            string[] Directories(string folder)
            {
                try { return Directory.GetDirectories(folder, "*", options); }
                catch (IOException) { return []; }
                catch (UnauthorizedAccessException) { return []; }
            }
        }
        public static string Version(GameProfile g, string root)
        {
            try
            {
                string versionFile = Path.Combine(root, "config", "element", "version.sw");
                if (File.Exists(versionFile))
                    return File.ReadAllText(versionFile).Trim();
                // jd- and Swordsman installs without version.sw report "Unknown"; only Seiya falls
                // back to launcher.ini.
                if (g.Id.StartsWith("jd-", StringComparison.Ordinal) || g.Id == "swordsman-reborn")
                    return "Unknown";
                string ini = Path.Combine(root, "launcher.ini");
                // Takes the text between the first and second '='; for example, "Version=3.2"
                // gives "3.2".
                return !File.Exists(ini) ? "Unknown"
                    : File.ReadLines(ini).FirstOrDefault(l => l.StartsWith("Version=", StringComparison.OrdinalIgnoreCase))?.Split('=')[1].Trim() ?? "Unknown";
            }
            catch { return "Unknown"; }
        }
    }
    public static class SafeFiles
    {
        public static void RequireSpace(string path, long bytes)
        {
            string? drive = Path.GetPathRoot(Path.GetFullPath(path));
            if (drive is null)
                return;
            // Adds a margin of 134,217,728 bytes; a 1,073,741,824-byte request therefore needs
            // 1,207,959,552 free. The checked addition throws OverflowException near
            // long.MaxValue.
            long required = checked(bytes + 134_217_728L);
            // Re-reads the drive after each prompt so freed space counts; a drive that is not
            // ready is let through.
            for (;;)
            {
                var info = new DriveInfo(drive);
                if (!info.IsReady || info.AvailableFreeSpace >= required)
                    return;
                if (!DiskSpacePrompt.Continue(drive, required, info.AvailableFreeSpace))
                    throw new OperationCanceledException("Operation cancelled because disk space is insufficient.");
            }
        }
        public static string Relative(string path)
        {
            string[] parts = path.Replace('\\', '/').Split('/');
            // Rejects empty, rooted, ".", ".." and empty segments (from leading, trailing or
            // doubled slashes), trailing spaces or dots, invalid characters, and reserved device
            // names even with an extension, such as "nul.txt".
            if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path)
                || parts.Any(p => p.Length == 0 || p == "." || p == ".." || p.EndsWith(' ') || p.EndsWith('.')
                    || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                    || Regex.IsMatch(p, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)", RegexOptions.IgnoreCase)))
                throw new InvalidDataException("Unsafe file path.");
            // Mixed separators are normalised; "element\bin/seiya.exe" becomes
            // "element\bin\seiya.exe" on Windows.
            return string.Join(Path.DirectorySeparatorChar, parts);
        }
        public static string Under(string root, string relative)
        {
            string full = Path.GetFullPath(Path.Combine(root, Relative(relative)));
            // Appending a separator stops "C:\Games2" from passing as being under "C:\Games".
            if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Path leaves installation.");
            // Walks from the target up through every ancestor to the drive root, above root too,
            // and refuses the path if any existing entry is a reparse point.
            for (string? current = full; current is not null; current = Path.GetDirectoryName(current))
                if ((File.Exists(current) || Directory.Exists(current))
                    && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Linked paths are not supported.");
            return full;
        }
        public static void AtomicJson<T>(string path, T data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writes to a sibling .tmp file and then moves it over the target with overwrite, so a
            // crash mid-write leaves the previous file intact.
            string temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(data));
            File.Move(temp, path, true);
        }
    }
    public sealed record InstallationFile(string Relative, long Size, long Modified);
    public sealed record InstallationPlan(string Root, InstallationFile[] Files, string[] Directories)
    {
        /// <summary>
        /// Total bytes of all planned files; an empty plan gives 0, and LINQ's long Sum throws on
        /// overflow.
        /// </summary>
        public long Size => Files.Sum(f => f.Size);
    }
}
