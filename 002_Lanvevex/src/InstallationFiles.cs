/*
 * Builds a plan of an installation folder, then deletes or moves that folder only if its tree
 * still matches the plan. Inspect walks the folder into relative file entries (length and
 * last-write ticks) and relative directories. It refuses drive roots, some system and profile
 * folders, and any linked entry. Delete and Move first re-inspect through CheckUnchanged. Move
 * copies each file, compares hashes, checks the source again, and only then deletes the source.
 * Remaining accepts a tree that has lost entries but has gained or changed none.
 */
using System.Security.Cryptography;
using System.IO;
namespace Lanvevex;
public static class InstallationFiles
{
    public static IDisposable Lease(string root)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANVEVEX", "Launcher", "InstallationLocks");
        Directory.CreateDirectory(folder);
        // The full path is trimmed and upper-cased before hashing, so "C:\Games\JD\" and
        // "c:\games\jd" map to the same lock file name.
        var key = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant()))) + ".lock";
        // FileShare.None means a second lease on the same root cannot open this file while the
        // returned stream stays open.
        return new FileStream(SafeFiles.Under(folder, key), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
    public static InstallationPlan Inspect(string root)
    {
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        // For "C:\", trimming gives "C:", which equals its own path root, so the check throws.
        if (string.Equals(root, Path.GetPathRoot(root)?.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) throw new IOException("A drive root cannot be used as an installation.");
        foreach (var special in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            var value = Environment.GetFolderPath(special);
            // Empty values come from folders the platform does not define and are skipped; only
            // exact matches are refused, so a subfolder such as the profile's Games folder passes.
            if (value.Length > 0 && string.Equals(root, Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) throw new IOException("A system or profile directory cannot be used as an installation.");
        }
        // The walk uses an explicit stack rather than recursion, so it is depth-first.
        var files = new List<InstallationFile>(); var directories = new List<string>(); var stack = new Stack<string>(); stack.Push(root);
        while (stack.TryPop(out var current))
        {
            // The return value is discarded. For the root itself the relative path is ".", so a
            // placeholder child name is passed instead.
            SafeFiles.Under(root, Path.GetRelativePath(root, current) == "." ? ".lanvevex-path-check" : Path.GetRelativePath(root, current));
            // A linked directory is rejected before it is enumerated, so the walk never descends
            // into another tree.
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked directories must be removed from the installation before this operation.");
            // Keeping length and last-write ticks lets later comparisons catch a rewritten file,
            // not only added or removed ones.
            foreach (var path in Directory.EnumerateFiles(current)) { var info = new FileInfo(path); if ((info.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked files are not supported for this operation."); files.Add(new InstallationFile(Path.GetRelativePath(root, path), info.Length, info.LastWriteTimeUtc.Ticks)); }
            foreach (var path in Directory.EnumerateDirectories(current)) { directories.Add(Path.GetRelativePath(root, path)); stack.Push(path); }
        }
        // A descendant's relative path is always longer than its ancestor's, so longest-first puts
        // children before parents for deletion.
        return new InstallationPlan(root, files.ToArray(), directories.OrderByDescending(d => d.Length).ToArray());
    }
    static void CheckUnchanged(InstallationPlan plan)
    {
        var current = Inspect(plan.Root);
        // Both sides are sorted case-insensitively because enumeration order can differ between
        // walks.
        if (!current.Files.OrderBy(f => f.Relative, StringComparer.OrdinalIgnoreCase).SequenceEqual(plan.Files.OrderBy(f => f.Relative, StringComparer.OrdinalIgnoreCase)) ||
            !current.Directories.OrderBy(d => d, StringComparer.OrdinalIgnoreCase).SequenceEqual(plan.Directories.OrderBy(d => d, StringComparer.OrdinalIgnoreCase))) throw new IOException("Installation changed. Review and confirm the operation again.");
    }
    public static InstallationPlan Remaining(InstallationPlan original)
    {
        var current = Inspect(original.Root);
        var allowed = original.Files.ToDictionary(f => f.Relative, StringComparer.OrdinalIgnoreCase);
        // Each current file must match its original entry, and each current directory must be
        // original. Missing entries are allowed, such as after a partial Delete.
        if (current.Files.Any(f => !allowed.TryGetValue(f.Relative, out var previous) || previous != f) || current.Directories.Any(d => !original.Directories.Contains(d, StringComparer.OrdinalIgnoreCase))) throw new IOException("Installation changed. Review and confirm the operation again.");
        return current;
    }
    public static void Delete(InstallationPlan plan, IProgress<TransferProgress> progress, CancellationToken ct)
    {
        CheckUnchanged(plan);
        long done = 0;
        // The total is at least 1, so an empty installation never reports a zero total.
        foreach (var file in plan.Files) { ct.ThrowIfCancellationRequested(); File.Delete(SafeFiles.Under(plan.Root, file.Relative)); progress.Report(new(file.Relative, done += file.Size, Math.Max(1, plan.Size), false, false, "bytes", TransferStage.Uninstalling)); }
        // Directories are deleted non-recursively. All files are gone and children come first, so
        // each one is empty when it is deleted.
        foreach (var directory in plan.Directories) Directory.Delete(SafeFiles.Under(plan.Root, directory));
        Directory.Delete(plan.Root);
    }
    // Every file is copied to a separate destination and verified against its source before the
    // source installation is deleted.
    public static async Task Move(InstallationPlan plan, string destination, IProgress<TransferProgress> progress, CancellationToken ct)
    {
        destination = Path.GetFullPath(destination);
        // Rejects a destination inside the root, such as C:\JD\new for root C:\JD. It also rejects
        // a destination containing the root, such as C:\ for root C:\JD, and any existing path.
        if (destination.StartsWith(plan.Root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            (plan.Root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(destination.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            Directory.Exists(destination) || File.Exists(destination)) throw new IOException("Choose a new destination outside the existing installation.");
        CheckUnchanged(plan);
        // Space is checked before anything is created at the destination.
        SafeFiles.RequireSpace(destination, plan.Size);
        Directory.CreateDirectory(destination);
        long done = 0;
        // On any failure, including cancellation, the partial destination is inspected and deleted
        // before the exception is rethrown.
        try
        {
            // Reversing gives shortest paths first, so empty directories are recreated too.
            foreach (var directory in plan.Directories.Reverse()) Directory.CreateDirectory(SafeFiles.Under(destination, directory));
            foreach (var file in plan.Files)
            {
                ct.ThrowIfCancellationRequested();
                var target = SafeFiles.Under(destination, file.Relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // CreateNew makes the copy throw instead of overwriting an existing target file.
                using (var input = File.OpenRead(SafeFiles.Under(plan.Root, file.Relative))) using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true))
                { var buffer = new byte[131072]; int n; while ((n = await input.ReadAsync(buffer, ct)) > 0) { await output.WriteAsync(buffer.AsMemory(0, n), ct); progress.Report(new(file.Relative, done += n, Math.Max(1, plan.Size), false, false, "bytes", TransferStage.Moving)); } }
                if (await CpwProtocol.Hash(target, ct) != await CpwProtocol.Hash(SafeFiles.Under(plan.Root, file.Relative), ct)) throw new IOException("Moved file verification failed: " + file.Relative);
            }
            // A second check catches source changes made while copying.
            CheckUnchanged(plan);
            ct.ThrowIfCancellationRequested();
        }
        catch { Delete(Inspect(destination), new Progress<TransferProgress>(), CancellationToken.None); throw; }
        // Cleanup runs without cancellation once the copy is verified. Progress is forwarded with
        // the stage rewritten to Cleaning.
        try { Delete(plan, new ForwardProgress(p => progress.Report(p with { Stage = TransferStage.Cleaning })), CancellationToken.None); }
        catch (Exception ex) { throw new IOException("The verified installation is at " + destination + ". Source cleanup was incomplete. Select the new installation folder before playing.", ex); }
    }
    /// <summary>
    /// Calls the action directly on the reporting thread, whereas Progress&lt;T&gt; posts to the
    /// captured synchronization context.
    /// </summary>
    public sealed class ForwardProgress(Action<TransferProgress> action) : IProgress<TransferProgress>
    {
        public void Report(TransferProgress value) => action(value);
    }
}
