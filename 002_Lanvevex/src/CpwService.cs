/*
 * Adapts a game's CPW configuration to how its client is laid out on disk, and works out which PCK
 * archives back which directory prefixes. It also turns client-relative paths into in-archive
 * resource names and loads and validates the per-game configuration from JSON. DiscoverMounts
 * calls ForLayout itself, and ResourceName expects one of the mounts that DiscoverMounts returns.
 * Run hands each attempt to CpwPublicationRecovery. The remaining helpers classify paths, reword
 * read errors, relabel progress and remove leftover working folders under ".lanvevex-cpw".
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanvevex;

public static partial class CpwService
{
    public static CpwGame ForLayout(GameProfile game, CpwGame config, string root)
    {
        // For seiya-reborn with resources in "element/package", everything moves under "element":
        // for example, mount "models" on "models.pck" becomes "element/models" on
        // "element/models.pck", and a "." destination becomes "element".
        if (game.Id == "seiya-reborn" && GameCatalog.ResourceDirectory(game, root) == "element/package")
            return config with
            {
                Channels = config.Channels.Select(c => c with { Destination = c.Destination == "." ? "element" : c.Destination }).ToArray(),
                Mounts = config.Mounts.Select(m => m.Archive.StartsWith("element/") ? m : m with
                {
                    Prefix = "element/" + m.Prefix,
                    Archive = "element/" + m.Archive
                }).ToArray()
            };
        if (!GameCatalog.LegacySwordsman(game, root))
            return config;

        // Strips a leading "element/" of any case, so "element/gfx.pck" becomes "gfx.pck" and
        // "gfx.pck" is unchanged.
        static string Root(string path) => path.StartsWith("element/", StringComparison.OrdinalIgnoreCase) ? path[8..] : path;
        return config with
        {
            Channels = config.Channels.Select(c => c with { Destination = c.Destination == "element" ? "." : Root(c.Destination) }).ToArray(),
            Mounts = config.Mounts.Select(m => m with { Prefix = Root(m.Prefix), Archive = Root(m.Archive) }).ToArray()
        };
    }

    /// <summary>
    /// Returns the mounts sorted longest prefix first, so a nested mount such as "gfx/ui" is found
    /// before its parent "gfx".
    /// </summary>
    public static CpwMount[] DiscoverMounts(GameProfile game, CpwGame config, string root,
        IEnumerable<string> paths)
    {
        // The resource folder is resolved first because both ForLayout and the inventory depend on
        // it.
        game = game with { ResourceFolder = GameCatalog.ResourceDirectory(game, root) };
        config = ForLayout(game, config, root);
        // ToDictionary throws if the inventory holds two mounts whose prefixes differ only by
        // case.
        var result = (PckInventory.For(game.Id) with { Folder = game.ResourceFolder }).Mounts()
            .ToDictionary(m => m.Prefix, StringComparer.OrdinalIgnoreCase);
        // Configured mounts replace inventory mounts with the same prefix, compared after trailing
        // slashes are trimmed.
        foreach (CpwMount mount in config.Mounts) result[mount.Prefix.TrimEnd('/')] = mount;
        // ToArray takes a snapshot because the loop adds to the dictionary. A mount under the
        // resource folder is also registered without that folder, and TryAdd lets existing entries
        // win.
        foreach (CpwMount mount in result.Values.ToArray())
            if (mount.Prefix.StartsWith(game.ResourceFolder + "/", StringComparison.OrdinalIgnoreCase))
                result.TryAdd(mount.Prefix[(game.ResourceFolder.Length + 1)..],
                    mount with { Prefix = mount.Prefix[(game.ResourceFolder.Length + 1)..] });
        var possible = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each slash gives one directory prefix, so "gfx/ui/a.dds" tests "gfx" and then "gfx/ui".
        // The set ensures each prefix is probed only once across all paths.
        foreach (string path in paths)
            for (int i = path.IndexOf('/'); i >= 0; i = path.IndexOf('/', i + 1))
            {
                string prefix = path[..i];
                if (!possible.Add(prefix)) continue;
                // The archive is tried relative to the root first, then under the resource folder.
                // The first one found wins because of the break.
                foreach (string archive in new[]
                {
                    prefix + ".pck", game.ResourceFolder + "/" + prefix + ".pck"
                }) if (File.Exists(SafeFiles.Under(root, archive)))
                    {
                        // Cryo writes bare resource names; JD also mounts every nested
                        // directory under a package folder at its full pack-relative path.
                        var keepPrefix = result.TryGetValue(prefix, out CpwMount? old) &&
                            old.Archive.Equals(archive, StringComparison.OrdinalIgnoreCase) ? old.KeepPrefix :
                            game.Id.StartsWith("jd-");
                        // The ResourcePrefix of any earlier mount with this prefix is carried
                        // over, even when the archive differs.
                        result[prefix] = new CpwMount(prefix, archive, keepPrefix,
                            result.TryGetValue(prefix, out CpwMount? old2) ? old2.ResourcePrefix : null);
                        break;
                    }
            }
        return result.Values.OrderByDescending(m => m.Prefix.Length).ToArray();
    }

    /// <summary>
    /// The caller must pass a path that starts with the mount prefix plus "/". For mount "gfx" and
    /// "gfx/ui/a.dds", this gives "ui/a.dds", or "gfx/ui/a.dds" when KeepPrefix is set and
    /// ResourcePrefix is null.
    /// </summary>
    public static string ResourceName(CpwMount mount, string relative)
    {
        string resource = relative[(mount.Prefix.Length + 1)..];
        return mount.KeepPrefix
            ? (mount.ResourcePrefix ?? Path.GetFileNameWithoutExtension(mount.Archive)) + "/" + resource
            : resource;
    }

    // Add a games.cpw.json beside this application
    // to override the embedded defaults without editing application files.
    public static CpwGame Configuration(GameProfile game)
    {
        string path = Path.Combine(AppContext.BaseDirectory, "games.cpw.json");
        // The two reborn games always read the embedded defaults, even when an override file
        // exists.
        bool reborn = game.Id is "swordsman-reborn" or "seiya-reborn";
        Stream source = reborn || !File.Exists(path)
            ? typeof(CpwService).Assembly.GetManifestResourceStream("Lanvevex.CpwDefaults.json") ??
              throw new IOException("Missing CPW defaults.")
            : File.OpenRead(path);
        using Stream stream = source;
        // SingleOrDefault throws if the JSON lists the same Id more than once.
        CpwGame config = JsonSerializer.Deserialize<CpwGame[]>(stream)?.SingleOrDefault(g => g.Id == game.Id) ??
            throw new IOException("No CPW configuration for this game.");
        if (string.IsNullOrWhiteSpace(config.PublicKeyPem) || string.IsNullOrWhiteSpace(config.Pid))
            throw new IOException("Configure this game's CPW public key and PID in games.cpw.json before using its CPW server.");
        if (config.Channels.Length == 0) throw new IOException("No CPW channels configured.");
        foreach (CpwChannel channel in config.Channels)
        {
            // Every configured name and path goes through SafeFiles.Relative, except a "."
            // destination.
            SafeFiles.Relative(channel.Name);
            SafeFiles.Relative(channel.PayloadRoot);
            if (channel.Destination != ".") SafeFiles.Relative(channel.Destination);
        }
        foreach (CpwMount mount in config.Mounts)
        {
            SafeFiles.Relative(mount.Prefix);
            SafeFiles.Relative(mount.Archive);
            if (!mount.Archive.EndsWith(".pck", StringComparison.OrdinalIgnoreCase))
                throw new IOException("CPW archive mount must identify a PCK.");
        }
        return config;
    }

    /// <summary>
    /// Only a plain call, with no manual start and no custom handler, gets 3 recovery attempts;
    /// otherwise 0 is passed.
    /// </summary>
    public static Task<CpwReport> Run(GameProfile game, CpwGame config, string root, string url,
        bool repair, IProgress<TransferProgress> progress, CancellationToken ct,
        HttpMessageHandler? handler = null, int? manualFrom = null, bool differencesOnly = false) =>
        CpwPublicationRecovery.Run(() => RunAttempt(game, config, root, url, repair, progress, ct,
            handler, manualFrom, differencesOnly), progress, ct, manualFrom is null && handler is null ? 3 : 0);

    /// <summary>
    /// Extra guidance is added only for an IOException whose HResult has 23 in its low 16 bits.
    /// </summary>
    public static string LocalReadError(Exception error) =>
        error is not IOException || (error.HResult & 0xFFFF) != 23
            ? error.Message
            : "Windows reported a CRC error while reading the local client archive. The file or storage could not be read reliably. Preserve the original archive; a full backup may also fail. Check the drive, then retry repair or install a fresh client on a healthy drive. " + error.Message;

    private static bool IsUserSettings(string relative)
    {
        string path = relative.Replace('\\', '/');
        if (path.StartsWith("element/", StringComparison.OrdinalIgnoreCase)) path = path[8..];
        return (path.StartsWith("userdata/", StringComparison.OrdinalIgnoreCase) &&
            !path.StartsWith("userdata/server/", StringComparison.OrdinalIgnoreCase)) ||
            (path.StartsWith("roleSettings/", StringComparison.OrdinalIgnoreCase) &&
            !path.Equals("roleSettings/server.xml", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Matches "version.sw" at the root or at any depth.
    /// </summary>
    private static bool IsVersion(string path) => path.Equals("version.sw", StringComparison.OrdinalIgnoreCase) ||
        path.EndsWith("/version.sw", StringComparison.OrdinalIgnoreCase);

    public static void CleanupCompleted(string root, IProgress<TransferProgress>? progress = null)
    {
        string metadata = SafeFiles.Under(root, ".lanvevex-cpw");
        // An existing journal.json stops all cleanup.
        if (File.Exists(SafeFiles.Under(metadata, "journal.json"))) return;
        string[] children = Directory.EnumerateDirectories(metadata).ToArray();
        int deleted = 0;
        foreach (string folder in children)
        {
            string name = Path.GetFileName(folder);
            // Only "cache", "backups" and 32-hex-digit GUID-named folders are removed. A folder
            // that fails to delete is skipped, and the count shown is over all child folders, with
            // a minimum of 1.
            if (name == "cache" || name == "backups" || Guid.TryParseExact(name, "N", out _))
                try { DeleteTree(SafeFiles.Under(metadata, name)); progress?.Report(new TransferProgress("Cleaning temporary files", ++deleted, Math.Max(1, children.Length), false, false, "folders", TransferStage.Cleaning)); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
    /// <summary>
    /// Files are removed first and subfolders recursively, because Directory.Delete without
    /// recursion needs an empty folder.
    /// </summary>
    private static void DeleteTree(string path)
    {
        foreach (string file in Directory.EnumerateFiles(path)) File.Delete(SafeFiles.Under(path, Path.GetFileName(file)));
        foreach (string child in Directory.EnumerateDirectories(path)) DeleteTree(SafeFiles.Under(path, Path.GetFileName(child)));
        Directory.Delete(path);
    }

    /// <summary>
    /// Primary progress that resolves to Verifying is reported as Installing; secondary progress
    /// passes through unchanged.
    /// </summary>
    private sealed class InstallationProgress(IProgress<TransferProgress> output)
        : IProgress<TransferProgress>
    {
        public void Report(TransferProgress value)
        {
            if (!value.IsSecondary && TransferStages.Resolve(value) == TransferStage.Verifying)
                value = value with { Stage = TransferStage.Installing };
            output.Report(value);
        }
    }

    private sealed record Pending(CpwEntry Entry, string Identity, string? Archive, string Resource, bool Exists,
        string? LocalHash);
    private sealed record ReferenceResult(CpwFinding Finding, string? Cached);
}
