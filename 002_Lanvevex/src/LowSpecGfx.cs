/*
 * Swaps the client's element archive and its continuation file for a rebuilt low-spec archive, and
 * restores the originals on request. Enabling downloads a package, exports its entries to
 * temporary files, points every version.sw entry at the client's current version, and rebuilds an
 * archive from an empty seed of the installed one. It backs up and hashes the originals before
 * installing through CpwTransaction. A JSON marker records those hashes and a Ready flag: its
 * existence means the option is on, and Ready false means an install was interrupted.
 * RequireStandard and RequireLaunchReady let other steps refuse to run on that marker.
 */
using System.IO;
using System.Security.Cryptography;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Lanvevex;

/// <summary>Tracked Jade Dynasty low-spec element PCK; archive path is preserved.</summary>
public static class LowSpecGfx
{
    public const string Url = "https://download.example/jd/gfx.pck";
    const string Archive = "element/gfx.pck";
    const string Continuation = "element/gfx.pkx";
    static string Work(string root) => SafeFiles.Under(root, ".lanvevex-low-gfx");
    static string Marker(string root) => SafeFiles.Under(root, ".lanvevex-low-gfx/state.json");
    public static bool Supported(GameProfile game)
    => game.Id is "jd-reborn" or "jd-classic";
    /// <summary>
    /// Presence of the marker alone counts as enabled, even while Ready is still false.
    /// </summary>
    public static bool Enabled(string root) => File.Exists(Marker(root));
    public static void RequireStandard(string root)
    {
        if (Enabled(root)) throw new IOException(
        "Disable Low spec gfx.pck before patching or verification.");
    }
    public static void RequireLaunchReady(string root)
    {
        if (!Enabled(root)) return;
        // Ready stays false until CpwTransaction.Apply has returned, so a crash mid-install blocks
        // launching until the option is unticked and the backup restored.
        var state = JsonSerializer.Deserialize<State>(File.ReadAllText(Marker(root)));
        if (state?.Ready != true) throw new IOException(
            "Low spec graphics installation was interrupted. Untick Low spec gfx.pck to restore the original.");
    }
    /// <summary>
    /// Hex SHA-256 of the whole file, compared with the hashes stored in the marker.
    /// </summary>
    static string Hash(string path)
    {
        using var file = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(file));
    }
    public static async Task Set(GameProfile game, string root, bool enabled,
        IProgress<TransferProgress> progress, CancellationToken ct)
    {
        using var maintenance = InstallationFiles.Lease(root);
        if (!Supported(game)) throw new IOException(
            "Low spec graphics is only available for Jade Dynasty.");
        if (GameLibrary.IsRunning(game, root)) throw new IOException(
            "Close all game clients before changing Low spec gfx.pck.");
        var work = Work(root);
        Directory.CreateDirectory(work);
        var clientMutation = SafeFiles.Under(root, ".lanvevex-cpw");
        Directory.CreateDirectory(clientMutation);
        // Both locks use FileShare.None, so a concurrent holder makes the open throw instead of
        // waiting; the .lanvevex-cpw lock is taken as well as this feature's own lock.
        using var clientLease = new FileStream(Path.Combine(clientMutation, "lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        using var lease = new FileStream(Path.Combine(work, "lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        if (!enabled)
        {
            if (!Enabled(root)) return;
            var state = JsonSerializer.Deserialize<State>(File.ReadAllText(Marker(root)))
                ?? throw new IOException("Invalid graphics backup record.");
            var original = Path.Combine(work, "original.pck");
            var originalContinuation = Path.Combine(work, "original.pkx");
            // && binds tighter than ||, so the continuation backup is checked only when a hash for
            // it was recorded.
            if (Hash(original) != state.OriginalHash
            || state.OriginalContinuationHash != null
            && Hash(originalContinuation) != state.OriginalContinuationHash)
                throw new IOException(
                    "Original graphics backup is damaged. Restore a trusted backup before proceeding.");
            CpwTransaction.Recover(root);
            var files = new Dictionary<string, string> { [Archive] = original };
            // If no continuation existed originally, the restore deletes the current one, since
            // the low-spec install may have added it.
            if (state.OriginalContinuationHash != null) files[Continuation] = originalContinuation;
            // Put the checked original image back before deleting its crash record.
            CpwTransaction.Apply(root, files, deleted: state.OriginalContinuationHash != null
                ? [] : [Continuation], progress: progress);
            // The marker is deleted only after Apply returns, so a failed restore can be retried.
            File.Delete(Marker(root));
            progress.Report(new("Original graphics restored", 1, 1));
            return;
        }
        // Enabling twice does nothing, except that it throws if the earlier install never reached
        // Ready.
        if (Enabled(root))
        {
            RequireLaunchReady(root);
            return;
        }
        // A journal left by an interrupted client transaction blocks enabling.
        if (File.Exists(SafeFiles.Under(root, ".lanvevex-cpw/journal.json")))
            throw new IOException("Recover the interrupted client repair before enabling low spec graphics.");
        var current = SafeFiles.Under(root, Archive);
        var pkx = SafeFiles.Under(root, Continuation);
        byte[] version;
        // The loose config/element/version.sw wins; the archive's entry is read only when that
        // file is absent.
        using (var existing = new AngelicaArchive(current, game.Id, 936, allowConcurrentWriter: false, allowDuplicateVersions: false))
        {
            var local = SafeFiles.Under(root, "config/element/version.sw");
            version = File.Exists(local) ? await File.ReadAllBytesAsync(local, ct)
                : await existing.ReadSmall(existing.Entries["version.sw"], ct);
        }
        // Only the first space-separated token counts: "1234 5\r\n" gives 1234 and is rewritten as
        // "1234 0\r\n". Content over 4096 bytes, non-numeric or negative values are rejected.
        if (version.Length > 4096 || !int.TryParse(Encoding.ASCII.GetString(version).Trim()
                .Split(' ')[0], out var number) || number < 0)
            throw new IOException("Cannot determine the current client version.");
        version = Encoding.ASCII.GetBytes(number.ToString(CultureInfo.InvariantCulture) + " 0\r\n");
        var download = Path.Combine(work, "download.pck");
        using (var transfer = new ClientInstaller())
            await transfer.Download(Url, download, null, progress, ct);
        var job = Path.Combine(work, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(job);
        try
        {
            AngelicaArchive package;
            // The package is opened as one game id and, on InvalidDataException only, as the
            // other; any other failure propagates.
            try
            {
                package = new AngelicaArchive(download, "jd-reborn",
                    936, allowConcurrentWriter: false, allowDuplicateVersions: true);
            }
            catch (InvalidDataException)
            {
                package = new AngelicaArchive(download, "jd-classic",
                    936, allowConcurrentWriter: false, allowDuplicateVersions: true);
            }
            using (package)
            {
                if (package.Entries.Count == 0) throw new IOException(
                    "Downloaded graphics archive is empty.");
                // Keys compare case-insensitively, so names differing only in case collapse and
                // the later entry wins.
                var replacements = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                int index = 0;
                foreach (var entry in package.Entries.Values)
                {
                    ct.ThrowIfCancellationRequested();
                    // Temporary files are numbered, not named after entries, so archive paths
                    // never map onto the job folder's layout.
                    var temporary = Path.Combine(job, index++ + ".raw");
                    using (var output = File.Create(temporary))
                        await package.Export(entry, output, ct);
                    replacements[entry.Name] = temporary;
                    progress.Report(new("Preparing low spec graphics", index, package.Entries.Count, Unit: "files"));
                }
                var marker = Path.Combine(job, "version.raw");
                await File.WriteAllBytesAsync(marker, version, ct);
                // Every version.sw, at the root or in a subfolder, points at one marker file;
                // ToArray snapshots the keys before the values are changed.
                foreach (var name in replacements.Keys.Where(n
                    => n.Equals("version.sw", StringComparison.OrdinalIgnoreCase)
                    || n.EndsWith("/version.sw", StringComparison.OrdinalIgnoreCase)).ToArray())
                    replacements[name] = marker;
                // A root version.sw is added even if the package lacks one.
                replacements["version.sw"] = marker;
                var seed = Path.Combine(job, "seed.pck");
                // The rebuild starts from an empty archive created from the installed one and
                // opened as game.Id, not as the package's id.
                using (var original = new AngelicaArchive(current, game.Id, 936,
                    allowConcurrentWriter: false, allowDuplicateVersions: false)) original.CreateEmpty(seed);
                var ready = Path.Combine(job, "ready.pck");
                using (var empty = new AngelicaArchive(seed, game.Id, 936,
                    allowConcurrentWriter: false, allowDuplicateVersions: false))
                    await empty.Rebuild(ready, replacements, ct);
                // The rebuilt archive is reopened and its version.sw compared byte for byte with
                // the marker.
                using (var written = new AngelicaArchive(ready, game.Id, 936,
                    allowConcurrentWriter: false, allowDuplicateVersions: false))
                    if (!written.Entries.TryGetValue("version.sw", out var versionEntry)
                    || !(await written.ReadSmall(versionEntry, ct)).SequenceEqual(version))
                        throw new IOException("Graphics version marker mismatch.");
                ct.ThrowIfCancellationRequested();
                // Checked again because the download and rebuild take time and a client may have
                // started since the first check.
                if (GameLibrary.IsRunning(game, root)) throw new IOException(
                    "Close all game clients before changing Low spec gfx.pck.");
                // Backups overwrite any earlier ones; the marker is then written with Ready false
                // before Apply, so an interruption still leaves a record of them.
                File.Copy(current, Path.Combine(work, "original.pck"), true);
                if (File.Exists(pkx))
                    File.Copy(pkx, Path.Combine(work, "original.pkx"), true);
                var state = new State(Hash(Path.Combine(work, "original.pck")),
                    File.Exists(pkx) ? Hash(Path.Combine(work, "original.pkx")) : null, false);
                SafeFiles.AtomicJson(Marker(root), state);
                var files = new Dictionary<string, string> { [Archive] = ready };
                // If the rebuild produced no continuation beside ready.pck, the installed one is
                // deleted.
                var readyPkx = Path.ChangeExtension(ready, ".pkx");
                if (File.Exists(readyPkx)) files[Continuation] = readyPkx;
                CpwTransaction.Apply(root, files, deleted: File.Exists(readyPkx) ? [] : [Continuation],
                    progress: progress);
                SafeFiles.AtomicJson(Marker(root), state with { Ready = true });
                progress.Report(new("Low spec graphics enabled", 1, 1));
            }
        }
        finally
        {
            // The job folder is removed on success and failure; download.pck and the backups in
            // the work folder remain.
            foreach (var file in Directory.EnumerateFiles(job)) File.Delete(file);
            Directory.Delete(job);
        }
    }
    public sealed record State(string OriginalHash, string? OriginalContinuationHash, bool Ready);
}
