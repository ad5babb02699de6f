/*
 * Models a game branch: its ID, feed URL, PID, public key and arguments. Validate checks the ID,
 * feed and key. Install clones the regular client into the branch folder and then runs CpwService
 * against the branch feed. Install first refuses if either client is running or the source is
 * unsuitable, and checks the feed's PID and file lists before copying anything. install.lock, the
 * temporary reference file and the base-copied.json marker all sit in the branch's parent folder.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Lanvevex;

public sealed record GameBranch(string Game, string Id, string Name, string Url, string Pid, string PublicKeyPem, string[] Arguments) {
    /// <summary>
    /// Live has an empty feed, key and PID, and Root maps it to the live folder unchanged.
    /// </summary>
    public static GameBranch Live = new("", "live", "Live", "", "", "", Array.Empty<string>());
    /// <summary>
    /// The live branch is the regular client folder itself. Other branches live under
    /// .lanvevex-branches/&lt;Id&gt;/client inside it.
    /// </summary>
    public string Root(string live) => Id == "live" ? live : SafeFiles.Under(live, ".lanvevex-branches/" + Id + "/client");
    /// <summary>
    /// Takes the game's CPW configuration but replaces its key and PID with the branch's own.
    /// </summary>
    public CpwGame Configuration(GameProfile game) => CpwService.Configuration(game) with { PublicKeyPem = PublicKeyPem, Pid = Pid };
    public void Validate() {
        // The pattern keeps the ID to one path segment of at most 32 lowercase letters, digits or
        // hyphens. "live" is reserved for the regular folder.
        if (!Regex.IsMatch(Id, "^[a-z0-9-]{1,32}$") || Id == "live") throw new IOException("Invalid branch ID.");
        if (!Uri.TryCreate(Url, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https") || u.UserInfo != "") throw new IOException("Invalid branch feed.");
        using var rsa = System.Security.Cryptography.RSA.Create();
        // A key that is not valid PEM makes ImportFromPem throw, so Validate fails on it too.
        rsa.ImportFromPem(PublicKeyPem);
    }
    public async Task Install(GameProfile game, string source, IProgress<TransferProgress> progress, CancellationToken ct, CpwGame? testConfiguration = null, Func<HttpMessageHandler>? transportFactory = null) {
        var destination = Root(source);
        var config = testConfiguration ?? Configuration(game);
        if (GameLibrary.IsRunning(game, source) || GameLibrary.IsRunning(game, destination)) throw new IOException("Close this game's live and branch clients before cloning.");
        LowSpecGfx.RequireStandard(source);
        if (!GameCatalog.Matches(game, source)) throw new IOException("Install or select a regular client to clone first.");
        if (File.Exists(SafeFiles.Under(source, ".lanvevex-cpw/journal.json"))) throw new IOException("Repair the regular client before cloning.");
        using var sourceLock = InstallationFiles.Lease(source);
        var parent = Path.GetDirectoryName(destination)!;
        Directory.CreateDirectory(parent);
        // FileShare.None holds the lock until Install returns, so a second concurrent install of
        // this branch cannot open the file.
        using var lockFile = new FileStream(Path.Combine(parent, "install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var reference = Path.Combine(parent, "reference");
        using (var transport = new CpwTransport(Url, transportFactory?.Invoke())) try {
            await transport.Get("info/pid", reference, 1024, ct);
            // Trim drops surrounding whitespace such as a trailing newline before the comparison.
            if ((await File.ReadAllTextAsync(reference, ct)).Trim() != Pid) throw new IOException("Branch PID mismatch.");
            foreach (var channel in config.Channels) {
                await transport.Get(channel.Name + "/files.md5", reference, 67108864, ct);
                // Each channel's list is parsed with the branch key. If any parsed list has a From
                // value, Install aborts before copying.
                if (CpwProtocol.Parse(await File.ReadAllBytesAsync(reference, ct), PublicKeyPem, config.WindowsPathOverrides).From is not null) throw new IOException("Branch requires full file lists.");
            }
        } finally { if (File.Exists(reference)) File.Delete(reference); }
        var marker = Path.Combine(parent, "base-copied.json");
        // The marker is written only after a full copy. An interrupted copy therefore starts over,
        // and File.Create truncates partial files.
        if (!File.Exists(marker) || !Directory.Exists(destination)) {
            var files = new List<string>(); var stack = new Stack<string>(); stack.Push(source);
            // Skipping .lanvevex entries keeps launcher state and the branches folder out of the
            // clone.
            while (stack.TryPop(out var dir)) { foreach (var file in Directory.EnumerateFiles(dir)) if (!Path.GetFileName(file).StartsWith(".lanvevex", StringComparison.OrdinalIgnoreCase)) { SafeFiles.Under(source, Path.GetRelativePath(source, file)); files.Add(file); } foreach (var child in Directory.EnumerateDirectories(dir)) if (!Path.GetFileName(child).StartsWith(".lanvevex", StringComparison.OrdinalIgnoreCase)) { SafeFiles.Under(source, Path.GetRelativePath(source, child)); stack.Push(child); } }
            // Sizes are summed before copying, for the space check and progress. For example,
            // files of 10 and 30 bytes report 10/40 and then 40/40.
            var total = files.Sum(f => new FileInfo(f).Length); var done = 0L;
            SafeFiles.RequireSpace(parent, total);
            foreach (var file in files) {
                ct.ThrowIfCancellationRequested();
                var target = SafeFiles.Under(destination, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using var input = File.OpenRead(file);
                using var output = File.Create(target);
                await input.CopyToAsync(output, ct);
                done += input.Length;
                progress.Report(new("Cloning regular client for " + Name, done, total, false, false));
            }
            SafeFiles.AtomicJson(marker, new { source, branch = Id });
        }
        // If the repair run reports any file with Status "Error", Install fails. The marker is
        // kept, so a retry skips the copy and repairs again.
        if ((await CpwService.Run(game, config, destination, Url, true, progress, ct, transportFactory?.Invoke())).Files.Any(f => f.Status == "Error")) throw new IOException("Branch repair incomplete. Retry the branch installation.");
    }
}
