using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lanvevex;

public static partial class CpwService
{
    // Runs on the thread pool, so hashing, rebuilding and the transaction never block a UI caller.
    static Task<CpwReport> RunAttempt(GameProfile game, CpwGame config, string root, string url, bool repair,
        IProgress<TransferProgress> progress, CancellationToken ct, HttpMessageHandler? handler, int? manualFrom,
        bool differencesOnly) => Task.Run(async () =>
    {
        config = ForLayout(game, config, root);
        LowSpecGfx.RequireStandard(root);
        string metadata = SafeFiles.Under(root, ".lanvevex-cpw");
        Directory.CreateDirectory(metadata);
        // Held for the whole run, like the readiness check and compaction do.
        using var lease = new FileStream(Path.Combine(metadata, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        if (repair) CpwTransaction.Recover(root);
        string keyHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(config.PublicKeyPem)));
        CpwVerified? proof = null;
        try { proof = JsonSerializer.Deserialize<CpwVerified>(File.ReadAllText(Path.Combine(metadata, "verified.json"))); }
        catch (IOException) { } catch (JsonException) { }
        string baselinePath = Path.Combine(metadata, "baseline.json");
        CpwBaseline? baseline = CpwBaseline.Load(baselinePath, proof!, game.Id, url, keyHash);
        if (differencesOnly && baseline is null)
            throw new CpwBaselineRequiredException("This client has no verified baseline for a differences-only update. Run Verify & repair client first.");
        // A client that was never verified is being installed.
        if (proof is null) progress = new InstallationProgress(progress);
        // The work folder and the payload cache are removed by CleanupCompleted; the cache survives
        // a stopped run, so a retry does not download finished payloads again.
        string work = Path.Combine(metadata, Guid.NewGuid().ToString("N")), cache = Path.Combine(metadata, "cache");
        Directory.CreateDirectory(work);
        Directory.CreateDirectory(cache);
        using var transport = new CpwTransport(url, handler);
        var downloads = new CpwDownloadProgress(progress, handler is ManualPatch);
        string reference = Path.Combine(work, "reference");
        async Task<string> Text(string relative, long limit)
        {
            await transport.Get(relative, reference, limit, ct);
            return (await File.ReadAllTextAsync(reference, ct)).Trim();
        }
        async Task<int> Version(CpwChannel channel) => int.TryParse(await Text(channel.Name + "/version", 128), out int value) && value >= 0
            ? value : throw new IOException("Invalid server version");
        progress.Report(new("Reading CPW product identity and signed file lists", 0, 0, Stage: TransferStage.Preparing));
        if (await Text("info/pid", 1024) != config.Pid) throw new IOException("CPW PID does not match this game configuration.");
        var revisions = new Dictionary<string, int>();
        var listHashes = new Dictionary<string, string>();
        var manifests = new Dictionary<string, string>();
        var listed = new List<CpwEntry>();
        foreach (CpwChannel channel in config.Channels)
        {
            int version = await Version(channel);
            // Differences start at the manual patch's base or at the proven revision; without one
            // newer revision to reach, the full list is read.
            int? from = manualFrom ?? (differencesOnly ? proof?.Revisions.GetValueOrDefault(channel.Name) : null);
            string manifest = from > 0 && from < version ? channel.Name + "/v-" + from + ".inc" : channel.Name + "/files.md5";
            string file = Path.Combine(work, revisions.Count + ".list");
            await transport.Get(manifest, file, 64L * 1024 * 1024, ct);
            CpwList list = CpwProtocol.Parse(await File.ReadAllBytesAsync(file, ct), config.PublicKeyPem, config.WindowsPathOverrides);
            // A list of another revision than the channel announces belongs to a publication in progress.
            if (list.Revision != version) throw new CpwPublicationChangedException();
            if (list.From != (manifest.EndsWith("/files.md5") ? null : from))
                throw new InvalidDataException("CPW list does not match the required base version.");
            revisions[channel.Name] = version;
            listHashes[channel.Name] = await CpwProtocol.Hash(file, ct);
            manifests[channel.Name] = manifest;
            // Paths become client-relative, encoded paths server-relative.
            listed.AddRange(list.Entries.Select(e => e with
            {
                Path = channel.Destination == "." ? e.Path : channel.Destination + "/" + e.Path,
                EncodedPath = channel.PayloadRoot + "/" + e.EncodedPath
            }));
        }
        async Task RequireSamePublication()
        {
            foreach (CpwChannel channel in config.Channels)
                if (await Version(channel) != revisions[channel.Name]) throw new CpwPublicationChangedException();
        }
        CpwMount[] mounts = DiscoverMounts(game, config, root, listed.Select(e => e.Path));
        var archives = new Dictionary<string, AngelicaArchive?>(StringComparer.OrdinalIgnoreCase);
        // The packed MD5 of a loose file or archive resource, or null when it is missing.
        async Task<string?> LocalHash(string? archive, string resource)
        {
            if (archive is null)
            {
                string path = SafeFiles.Under(root, resource);
                if (!File.Exists(path)) return null;
                await using var input = File.OpenRead(path);
                return (await CpwProtocol.Fingerprint(input, input.Length, ct)).PackedMd5;
            }
            if (!archives.TryGetValue(archive, out AngelicaArchive? package))
                archives[archive] = package = File.Exists(SafeFiles.Under(root, archive))
                    ? new AngelicaArchive(SafeFiles.Under(root, archive), game.Id, config.ArchiveEncoding) : null;
            return package?.Entries.TryGetValue(resource, out PckEntry? entry) == true ? (await package.Fingerprint(entry, ct)).PackedMd5 : null;
        }
        var identities = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var findings = new List<CpwFinding>();
        var pending = new List<Pending>();
        CpwReport report;
        try
        {
            foreach (CpwEntry entry in listed)
            {
                ct.ThrowIfCancellationRequested();
                CpwMount? mount = mounts.FirstOrDefault(m => entry.Path.StartsWith(m.Prefix + "/", StringComparison.OrdinalIgnoreCase));
                string resource = mount is null ? entry.Path : ResourceName(mount, entry.Path);
                string identity = mount is null ? resource : mount.Archive + "::" + resource;
                if (mount is not null && covered.Add(mount.Archive)) findings.Add(new(mount.Archive, "Covered"));
                identities[identity] = entry.Md5;
                progress.Report(new("Verifying client files", identities.Count, listed.Count, false, false, "files", TransferStage.Verifying));
                // Stamps equal to the last proof show the bytes hashed then are still there.
                if (baseline?.Matches(root, identity, entry.Md5) == true) { findings.Add(new(identity, "OK")); continue; }
                try
                {
                    string? local = await LocalHash(mount?.Archive, resource);
                    if (local?.Equals(entry.Md5, StringComparison.OrdinalIgnoreCase) == true) findings.Add(new(identity, "OK"));
                    else pending.Add(new(entry, identity, mount?.Archive, resource, local is not null, local));
                }
                catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException)
                { findings.Add(new(identity, "Error", LocalReadError(error))); }
            }
            // Differences apply on top of the proven baseline only, so every file outside them must
            // still carry its proven stamp.
            if (baseline is not null && manifests.Values.Any(m => m.EndsWith(".inc")))
                foreach (var (identity, md5) in baseline.Entries.Where(p => !identities.ContainsKey(p.Key)))
                    identities[identity] = baseline.Matches(root, identity, md5) ? md5
                        : throw new CpwBaselineRequiredException("Client files changed since the last verification. Run Verify & repair client.");
            var results = new List<ReferenceResult>();
            // A local read error leaves everything as it is.
            bool fix = repair && !findings.Any(f => f.Status == "Error");
            if (fix)
                foreach (Pending item in pending)
                {
                    string packed = Path.Combine(cache, item.Entry.Md5), raw = Path.Combine(work, results.Count + ".raw");
                    try
                    {
                        if (!File.Exists(packed))
                        {
                            await transport.Get(item.Entry.EncodedPath, packed + ".part", (2L << 30) + 4, ct,
                                (done, total) => downloads.Update(item.Identity, item.Identity, done, total));
                            File.Move(packed + ".part", packed, true);
                        }
                        await CpwProtocol.Decode(packed, raw, item.Entry.Md5, ct);
                        results.Add(new(new(item.Identity, item.Exists ? "Changed" : "Missing"), raw));
                    }
                    catch (InvalidDataException error)
                    {
                        File.Delete(packed);
                        // A payload that no longer matches its list was replaced by a newer publication.
                        await RequireSamePublication();
                        results.Add(new(new(item.Identity, "Error", error.Message), null));
                    }
                    finally { downloads.End(item.Identity); }
                }
            else findings.AddRange(pending.Select(p => new CpwFinding(p.Identity, p.Exists ? "Changed" : "Missing")));
            await RequireSamePublication();
            if (results.Any(r => r.Cached is null)) findings.AddRange(results.Select(r => r.Finding));
            else if (fix)
            {
                var staged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var ranges = new List<CpwRange>();
                var deleted = new List<string>();
                foreach (var (item, result) in pending.Zip(results).Where(p => p.First.Archive is null)) staged[item.Resource] = result.Cached!;
                foreach (var group in pending.Zip(results).Where(p => p.First.Archive is not null).GroupBy(p => p.First.Archive!, StringComparer.OrdinalIgnoreCase))
                {
                    string target = SafeFiles.Under(root, group.Key);
                    AngelicaArchive? source = archives.GetValueOrDefault(group.Key);
                    // Version markers of equal size are rewritten in place, so a package whose
                    // content did not change is not rebuilt.
                    if (source is not null && group.All(p => IsVersion(p.First.Resource) && source.Entries.TryGetValue(p.First.Resource, out PckEntry? e)
                        && e.Stored <= 4096 && e.Size == new FileInfo(p.Second.Cached!).Length && e.Stored == new FileInfo(Path.Combine(cache, p.First.Entry.Md5)).Length - 4
                        && e.Offset + e.Stored <= new FileInfo(target).Length))
                    {
                        foreach (var (item, result) in group)
                        {
                            File.WriteAllBytes(result.Cached + ".stored", File.ReadAllBytes(Path.Combine(cache, item.Entry.Md5))[4..]);
                            ranges.Add(new(group.Key, source.Entries[item.Resource].Offset, result.Cached + ".stored"));
                        }
                        continue;
                    }
                    string ready = Path.Combine(work, staged.Count + ".pck"), seed = Path.Combine(work, staged.Count + ".seed.pck");
                    if (source is null)
                    {
                        PckInventory.For(game.Id).CreateEmpty(seed);
                        archives[group.Key] = source = new AngelicaArchive(seed, game.Id, config.ArchiveEncoding);
                    }
                    await source.Rebuild(ready, group.ToDictionary(p => p.First.Resource, p => p.Second.Cached!, StringComparer.OrdinalIgnoreCase), ct,
                        group.ToDictionary(p => p.First.Resource, p => Path.Combine(cache, p.First.Entry.Md5), StringComparer.OrdinalIgnoreCase), progress: progress);
                    staged[group.Key] = ready;
                    string pkx = Path.ChangeExtension(group.Key, ".pkx");
                    if (File.Exists(Path.ChangeExtension(ready, ".pkx"))) staged[pkx] = Path.ChangeExtension(ready, ".pkx");
                    else if (File.Exists(SafeFiles.Under(root, pkx))) deleted.Add(pkx);
                }
                // The client's own version follows the version channel once every file is current.
                if (revisions.TryGetValue(config.VersionChannel, out int revision) && GameCatalog.Version(game, root).Split(' ')[0] != revision.ToString())
                {
                    File.WriteAllText(Path.Combine(work, "version.sw"), revision + " 0\r\n");
                    staged["config/element/version.sw"] = Path.Combine(work, "version.sw");
                }
                foreach (AngelicaArchive? archive in archives.Values) archive?.Dispose();
                archives.Clear();
                if (staged.Count + ranges.Count + deleted.Count > 0)
                    // Replaced user settings keep their backup under recovered/.
                    CpwTransaction.Apply(root, staged, ranges: ranges, deleted: deleted, progress: progress, consumeStagedFiles: true,
                        retainBackups: staged.Keys.Where(IsUserSettings).ToHashSet(StringComparer.OrdinalIgnoreCase), validate: () =>
                        {
                            try
                            {
                                foreach (Pending item in pending)
                                    if (LocalHash(item.Archive, item.Resource).GetAwaiter().GetResult()?.Equals(item.Entry.Md5, StringComparison.OrdinalIgnoreCase) != true)
                                        throw new IOException("Repaired file verification failed: " + item.Identity);
                            }
                            finally { foreach (AngelicaArchive? archive in archives.Values) archive?.Dispose(); archives.Clear(); }
                        });
                findings.AddRange(results.Select(r => r.Finding with { Status = "OK", Detail = r.Finding.Status + ", repaired" }));
            }
            DateTime now = DateTime.UtcNow;
            report = new(game.Id, url, now, revisions, findings) { Completed = true };
            // The report is written before the proof, so a proof is never older than its report.
            SafeFiles.AtomicJson(Path.Combine(metadata, "last-report.json"), report);
            // A manual patch checks its own contents only, so it proves nothing about a server.
            if (manualFrom is null && findings.All(f => f.Status is "OK" or "Covered"))
            {
                SafeFiles.AtomicJson(baselinePath, CpwBaseline.Capture(root, now, identities));
                SafeFiles.AtomicJson(Path.Combine(metadata, "verified.json"), new CpwVerified(game.Id, url, keyHash, revisions, now, listHashes, manifests));
            }
        }
        finally { foreach (AngelicaArchive? archive in archives.Values) archive?.Dispose(); }
        CleanupCompleted(root, progress);
        return report;
    }, ct);
}
