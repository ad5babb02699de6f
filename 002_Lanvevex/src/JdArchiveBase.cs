namespace Lanvevex;
using System.IO;
using System.Security.Cryptography;
using System.Text;
public static class JdArchiveBase
{
    // Clears the completed download of the full client archive. A cleanup failure is ignored.
    public static void Cleanup(GameProfile game, string work)
    {
        var archive = GameCatalog.ArchiveSource(game);
        var root = SafeFiles.Under(work, "archive-download");
        // This name must be derived exactly as in Install, or the wrong file is cleared.
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(archive))) + ".archive";
        var target = SafeFiles.Under(root, name);
        try { SegmentedDownload.ClearCompleted(target); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
    // The full client archive is extracted and each file is merged into the selected installation.
    // Existing files are never overwritten.
    public static async Task Install(GameProfile game, string destination, string work, IProgress<TransferProgress> progress, CancellationToken ct)
    {
        var archive = GameCatalog.ArchiveSource(game);
        if (string.IsNullOrWhiteSpace(archive)) throw new IOException("A full client archive is required for a fresh language installation.");
        var root = SafeFiles.Under(work, "archive-download"); Directory.CreateDirectory(root);
        // The same archive source always maps to the same file name.
        var archivePath = SafeFiles.Under(root, Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(archive))) + ".archive");
        using var network = new ClientInstaller(null);
        await SegmentedDownload.Run(network, archive, archivePath, progress, ct);
        // Extract into a staging directory first so a failed extraction leaves the installation untouched.
        var staging = SafeFiles.Under(work, "archive-extract-" + Guid.NewGuid().ToString("N"));
        try
        {
        await ClientInstaller.Extract(archivePath, staging, progress, ct);
        var sourceRoot = GameLibrary.FindRoot(game, staging, false) ?? throw new IOException("Archive does not contain Jade Dynasty.");
        ClientInstaller.NormalizeRoot(staging, sourceRoot);
        // Inspect throws on linked entries in the extracted content before anything is moved. The
        // file list is taken up front so the progress total stays fixed.
        InstallationFiles.Inspect(staging); var files = Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories).ToArray(); int done = 0;
        foreach (var source in files)
        {
            ct.ThrowIfCancellationRequested();
            var relative = Path.GetRelativePath(staging, source);
            // Paths with a ".lanvevex-" part are skipped and never moved into the installation.
            if (relative.Split(Path.DirectorySeparatorChar).Any(part => part.StartsWith(".lanvevex-", StringComparison.OrdinalIgnoreCase))) continue;
            var target = SafeFiles.Under(destination, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // A staged file whose target exists is left in staging and removed with it. It still
            // counts toward progress.
            if (!File.Exists(target)) File.Move(source, target);
            progress.Report(new TransferProgress("Installing full client archive", ++done, Math.Max(1, files.Length), false, false, "files", TransferStage.Installing));
        }
        }
        finally { if (Directory.Exists(staging)) InstallationFiles.Delete(InstallationFiles.Inspect(staging), new Progress<TransferProgress>(), CancellationToken.None); }
    }
}
