/*
 * Lets one Jade Dynasty root host en-US, cn-CN and ru-RU clients, each patched from its own feed.
 * Root decides where each language lives: the language detected for the root stays in the root,
 * and each other language gets a tree under .lanvevex-languages. Install validates the feed, then
 * seeds the destination by copying an installed sibling or fetching an archive. It records
 * finished steps in JSON markers so a retry skips them, then runs the CPW patcher and writes the
 * marker that Installed and InstalledLanguage read. UpdateClients lists the clients found this
 * way.
 */
using System.IO; using System.Net.Http; using System.Text.Json;
namespace Lanvevex;
/// <summary>Supports the three signed Jade Dynasty patch feeds running the same client.</summary>
public static class JdLanguages {
    /// <summary>
    /// For jd-reborn with cn-CN or ru-RU, only PublicKeyPem is replaced, by wrapping the embedded
    /// base64 key in PEM armor. Other games, and en-US or null, get the base configuration
    /// unchanged. Any other language throws.
    /// </summary>
    public static CpwGame Configuration(GameProfile game, string language) {
        var result = CpwService.Configuration(game);
        if (!Supports(game) || language is null or "en-US") {
            return result;
        }
        string key = language switch {
            "cn-CN" => "MIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQCYEyxOfvqenkDa9KVHf1hD2LWvZLTITa4IqE4mGPpM3z60NHfd7c6d1j5JZ/v5V7oAG5N/zL8+yN/390DbxnElN3dOpwzANPDLQy1yMjYEjQnhgdPMruqIjC3FG+2Ye5N7eJpLHdKrgb0P3X8rT6j2j6hhP1j47ug72uvpVLIwBQIDAQAB",
            "ru-RU" => "MIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQCf/OkDIH+o7zcz4ZhnQk6XIDEfk/+N0FWnbzwJ/bgJV/1IFjynz7rcyjF/I/A5wN4BfsMMI98IUGgpoz1uAFIqXSHzcDIC3v2OUW+Dx7fOHzPrwjBzXNpFA9+TUhj9Hf6Aff8Eol72j3jzVh+9DqCKv+fknBJ2CPXQFe3CRkVfLQIDAQAB",
            _ => throw new ArgumentException("Unsupported Jade Dynasty language.")
        };
        return result with { PublicKeyPem = "-----BEGIN PUBLIC KEY-----\n" + key + "\n-----END PUBLIC KEY-----" };
    }
    /// <summary>
    /// Only the game id jd-reborn counts; both Configuration and Install depend on this check.
    /// </summary>
    public static bool Supports(GameProfile game) => game.Id == "jd-reborn";

    /// <summary>
    /// FeedLanguage and InstalledLanguage identify a language by comparing hosts against these
    /// URLs.
    /// </summary>
    public static string Feed(string language) => language switch {
        "en-US" => "http://patch.game-feed.example/",
        "cn-CN" => "http://patchcn.game-feed.example/",
        "ru-RU" => "http://patchru.game-feed.example/",
        _ => throw new ArgumentException("Unsupported Jade Dynasty language.")
    };
    /// <summary>The root's own language uses the existing client; other languages use an isolated client tree.</summary>
    public static string Root(string english, string language) {
        if (language is not ("en-US" or "cn-CN" or "ru-RU")) {
            throw new ArgumentException("Unsupported Jade Dynasty language.");
        }
        // The root's own detected language, or en-US if none is detected, maps to the root itself.
        // Every other language gets its own tree. Example: if the root is detected as ru-RU,
        // Root(root, "en-US") is root/.lanvevex-languages/en-US/client.
        return language == (InstalledLanguage(english) ?? "en-US")
            ? english
            : SafeFiles.Under(english, ".lanvevex-languages/" + language + "/client");
    }
    /// <summary>
    /// A separate tree needs a game executable plus the marker that Install writes last. The root's
    /// own language needs only the executable.
    /// </summary>
    public static bool Installed(GameProfile game, string english, string language) {
        string root = Root(english, language);
        return GameCatalog.Executable(game, root) is not null
            && (root == english || File.Exists(SafeFiles.Under(root, ".lanvevex-language-installed.json")));
    }
    /// <summary>Validates the feed's PID and each signed patch list before a client copy exists.</summary>
    public static async Task ValidateFeed(GameProfile game, string language, CancellationToken ct,
        CpwGame? configuration = null, HttpMessageHandler? handler = null) {
        // A configuration passed by the caller is used as given, so a mismatched Id is caught
        // here.
        CpwGame config = configuration ?? Configuration(game, language);
        if (config.Id != game.Id) {
            throw new IOException("CPW game configuration mismatch.");
        }
        // Downloads go to a fresh GUID-named temp folder. The finally block deletes its top-level
        // files and then the folder, whether validation succeeded or threw.
        string temp = Path.Combine(Path.GetTempPath(), "lanvevex-feed-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try {
            using var transport = new CpwTransport(Feed(language), handler);
            string response = Path.Combine(temp, "reference");
            // The PID response is capped at 1024 bytes and each list at 64 MiB, and every download
            // overwrites the same response file.
            await transport.Get("info/pid", response, 1024, ct);
            if ((await File.ReadAllTextAsync(response, ct)).Trim() != config.Pid) {
                throw new IOException("CPW PID does not match this game configuration.");
            }
            foreach (CpwChannel channel in config.Channels) {
                await transport.Get(channel.Name + "/files.md5", response, 64L * 1024 * 1024, ct);
                // Each channel list must parse against the configuration's public key. A list with
                // a non-null From is rejected as not matching the required base version.
                if (CpwProtocol.Parse(await File.ReadAllBytesAsync(response, ct), config.PublicKeyPem, config.WindowsPathOverrides).From is not null) {
                    throw new IOException("CPW list does not match the required base version.");
                }
            }
        } finally {
            foreach (string file in Directory.EnumerateFiles(temp)) {
                File.Delete(file);
            }
            Directory.Delete(temp);
        }
    }
    /// <summary>Installs a language beside English and repairs it through the signed CPW patcher.</summary>
    public static async Task Install(GameProfile game, string english, string language,
        IProgress<TransferProgress> progress, CancellationToken ct, CpwGame? configuration = null,
        Func<HttpMessageHandler?>? transportFactory = null, Func<string, IProgress<TransferProgress>, CancellationToken, Task>? archiveSeed = null) {
        if (!Supports(game) || language is not ("en-US" or "cn-CN" or "ru-RU")) {
            throw new IOException("Select a supported Jade Dynasty language.");
        }
        string destination = Root(english, language);
        // Installing stops while the destination client is running, because its files are about to
        // be written.
        if (GameLibrary.IsRunning(game, destination)) {
            throw new IOException("Close this language client before installing or updating it.");
        }
        // When the language is the root's own, lock and marker files go under
        // .lanvevex-languages/<language> so they never sit inside the client tree. Otherwise they
        // sit beside the client folder.
        string parent = destination == english
            ? SafeFiles.Under(english, ".lanvevex-languages/" + language)
            : Path.GetDirectoryName(destination)!;
        Directory.CreateDirectory(parent);
        // The lock is opened with FileShare.None and held until the method returns, so a
        // concurrent Install for the same language fails here.
        using var installLock = new FileStream(Path.Combine(parent, "install.lock"), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        LowSpecGfx.RequireStandard(destination);
        CpwGame config = configuration ?? Configuration(game, language);
        progress.Report(new TransferProgress("Reading CPW product identity and signed file lists", 0, 0));
        // The feed is validated before any copy or download, so a bad feed leaves the destination
        // untouched.
        await ValidateFeed(game, language, ct, config, transportFactory?.Invoke());
        // Copy an already-installed valid sibling first; otherwise fetch a full client archive.
        string? sourceRoot = new[] { "en-US", "cn-CN", "ru-RU" }.Where(l => l != language)
            .Where(l => Installed(game, english, l)).Select(l => Root(english, l))
            .FirstOrDefault(r => !GameLibrary.IsRunning(game, r) && !LowSpecGfx.Enabled(r)
                && !File.Exists(SafeFiles.Under(r, ".lanvevex-cpw/journal.json")));
        // sourceRoot is the first of en-US, cn-CN and ru-RU, other than the target, that Installed
        // accepts. It must not be running, must not have LowSpecGfx enabled and must have no CPW
        // journal. These two markers in parent record finished seeding steps for retries.
        string readyCopy = Path.Combine(parent, "base-copied.json");
        string archiveReady = Path.Combine(parent, "archive-base.json");
        // The archive is fetched only when no sibling qualifies, the language is not installed yet
        // and no earlier run finished the archive step. A supplied archiveSeed replaces
        // JdArchiveBase.Install.
        if (!Installed(game, english, language) && !File.Exists(archiveReady) && sourceRoot is null) {
            await (archiveSeed?.Invoke(destination, progress, ct) ?? JdArchiveBase.Install(game, destination, parent, progress, ct));
            if (GameCatalog.Executable(game, destination) is null) {
                throw new IOException("The full client archive did not provide a game executable.");
            }
            SafeFiles.AtomicJson(archiveReady, new { Language = language });
            SafeFiles.AtomicJson(readyCopy, new { Language = language, Source = "archive" });
        }
        // This branch runs when no copy marker exists yet, or when a sibling qualifies and neither
        // an install marker nor an archive marker exists.
        if (!File.Exists(readyCopy) || sourceRoot is not null && !Installed(game, english, language) && !File.Exists(archiveReady)) {
            if (sourceRoot is not null && !Installed(game, english, language)) {
                string gate = SafeFiles.Under(sourceRoot, ".lanvevex-cpw");
                Directory.CreateDirectory(gate);
                // The source's .lanvevex-cpw/lock is held with FileShare.None for the whole copy,
                // so another holder of that lock makes this open fail.
                using var sourceLock = new FileStream(Path.Combine(gate, "lock"), FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
                var files = new List<string>();
                var pending = new Stack<string>();
                pending.Push(sourceRoot);
                // The stack gives a depth-first walk. All files are collected before copying so
                // the total size is known for the space check and for progress.
                while (pending.TryPop(out string? folder)) {
                    foreach (string file in Directory.EnumerateFiles(folder)) {
                        // Names starting with .lanvevex are skipped at every depth. This leaves
                        // out markers, CPW state and the nested language trees themselves.
                        if (!Path.GetFileName(file).StartsWith(".lanvevex", StringComparison.OrdinalIgnoreCase)) {
                            // Each relative path goes through SafeFiles.Under before it is queued,
                            // so an exception there stops the scan before any copying.
                            SafeFiles.Under(sourceRoot, Path.GetRelativePath(sourceRoot, file));
                            files.Add(file);
                        }
                    }
                    foreach (string nested in Directory.EnumerateDirectories(folder)) {
                        if (!Path.GetFileName(nested).StartsWith(".lanvevex", StringComparison.OrdinalIgnoreCase)) {
                            SafeFiles.Under(sourceRoot, Path.GetRelativePath(sourceRoot, nested));
                            pending.Push(nested);
                        }
                    }
                }
                // done accumulates the bytes written across all files, and progress is reported
                // after every chunk of up to 1 MiB.
                long total = files.Sum(p => new FileInfo(p).Length), done = 0;
                SafeFiles.RequireSpace(destination, total);
                foreach (string source in files) {
                    ct.ThrowIfCancellationRequested();
                    string target = SafeFiles.Under(destination, Path.GetRelativePath(sourceRoot, source));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    using var input = File.OpenRead(source);
                    using var output = File.Create(target);
                    byte[] copy = new byte[1024 * 1024];
                    for (int n; (n = await input.ReadAsync(copy, ct)) > 0;) {
                        await output.WriteAsync(copy.AsMemory(0, n), ct);
                        progress.Report(new TransferProgress("Preparing language client from installed files", done += n, total));
                    }
                }
            }
            // The destination is created even when nothing was copied. When a sibling was chosen,
            // the archive marker is also written, so later runs skip both seeding branches.
            Directory.CreateDirectory(destination);
            SafeFiles.AtomicJson(readyCopy, new { Language = language });
            if (sourceRoot is not null) {
                SafeFiles.AtomicJson(archiveReady, new { Language = language, Source = "existing client" });
            }
        }
        // transportFactory is invoked again here, so the patcher run gets its own handler instead
        // of reusing the validation one.
        CpwReport report = await CpwService.Run(game, config, destination, Feed(language), true, progress, ct,
            transportFactory?.Invoke());
        // An incomplete run or any file with Error throws before the install marker is written, so
        // a separate tree stays not installed and the next Install retries.
        if (!report.Completed || report.Files.Any(f => f.Status == "Error")) {
            throw new IOException("Language installation is incomplete. Retry Install / update language.");
        }
        // This marker is written after a successful patch and is the first source
        // InstalledLanguage trusts.
        SafeFiles.AtomicJson(SafeFiles.Under(destination, ".lanvevex-language-installed.json"),
            new { Language = language, ClientVersion = GameCatalog.Version(game, destination) });
        JdArchiveBase.Cleanup(game, parent);
    }
    /// <summary>
    /// Only the host is compared, ignoring case; an unparsable URL yields null.
    /// </summary>
    private static string? FeedLanguage(string url) => Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
        ? UpdateLanguages.FirstOrDefault(l => new Uri(Feed(l)).Host.Equals(uri.Host, StringComparison.OrdinalIgnoreCase))
        : null;

    /// <summary>
    /// Three sources are tried in order, and the first one that decides wins. Only IOException and
    /// JsonException are swallowed; other exceptions propagate. The result is null when no source
    /// decides.
    /// </summary>
    public static string? InstalledLanguage(string root) {
        // A proven install marker wins.
        try {
            using JsonDocument marker = JsonDocument.Parse(File.ReadAllText(SafeFiles.Under(root, ".lanvevex-language-installed.json")));
            // A marker naming a language outside the three supported ones is ignored instead of
            // returned.
            if (marker.RootElement.TryGetProperty("Language", out JsonElement proved)
                && Array.Exists(UpdateLanguages, l => l == proved.GetString())) {
                return proved.GetString();
            }
        } catch (IOException) {
        } catch (JsonException) {
        }
        // The launcher's own accepted metadata is read-only here.
        try {
            CpwVerified? verified = JsonSerializer.Deserialize<CpwVerified>(File.ReadAllText(
                SafeFiles.Under(root, ".lanvevex-cpw/verified.json")));
            if (verified?.Game == "jd-reborn") {
                string? detected = FeedLanguage(verified.Server);
                if (detected is not null) {
                    return detected;
                }
            }
        } catch (IOException) {
        } catch (JsonException) {
        }
        // Some unmanaged installs only have the client's own feed configuration.
        try {
            string config = File.ReadAllText(SafeFiles.Under(root, "patcher/server/updateserver.txt"));
            // Only an unambiguous match counts, so a file naming no feed host or several feed
            // hosts falls through to null.
            string[] matches = UpdateLanguages.Where(l => config.Contains(new Uri(Feed(l)).Host, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (matches.Length == 1) {
                return matches[0];
            }
        } catch (IOException) {
        }
        return null;
    }

    private static readonly string[] UpdateLanguages = { "en-US", "cn-CN", "ru-RU" };

    /// <summary>Lists the currently installed client and every language tree already present for updating.</summary>
    public static IEnumerable<(string Root, string Language)> UpdateClients(GameProfile game, string root) {
        // The root is listed under its detected language, or en-US, when it has an executable.
        // Each other language is listed only if Installed accepts its tree, using that tree's
        // detected language when one is found.
        if (GameCatalog.Executable(game, root) is not null) {
            yield return (root, InstalledLanguage(root) ?? "en-US");
        }
        foreach (string language in UpdateLanguages.Where(l => l != (InstalledLanguage(root) ?? "en-US"))) {
            string child = Root(root, language);
            if (Installed(game, root, language)) {
                yield return (child, InstalledLanguage(child) ?? language);
            }
        }
    }
}
