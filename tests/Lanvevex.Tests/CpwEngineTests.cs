using System.Security.Cryptography;
using System.Text.Json;
using Lanvevex;
using Lanvevex.Tests.Support;
using Xunit;

/// <summary>Verify, repair and update through CpwService.Run against a local CPW feed, and the Play gate that reads what it writes.</summary>
public class CpwEngineTests : IDisposable
{
    /// <summary>
    /// 3000 characters against the 9-byte "old model" seeded below, so repair changes the member's
    /// size.
    /// </summary>
    static readonly string Model = new('m', 3000);
    readonly CpwFeed feed = new();
    readonly string temp = Directory.CreateTempSubdirectory("lanvevex-cpw-").FullName;
    readonly string root;
    readonly GameProfile game = GameCatalog.Defaults.Single(g => g.Id == "jd-reborn");
    readonly CpwGame config;
    readonly IProgress<TransferProgress> progress = new Progress<TransferProgress>();
    readonly CancellationToken ct = CancellationToken.None;

    public CpwEngineTests()
    {
        config = feed.Game;
        root = Path.Combine(temp, "client");
        // Revision 5 with no base; feed paths land under element/, and models/ paths inside
        // element/models.pck.
        feed.Publish(5, null, ("data/a.txt", "alpha"), ("data/b.txt", "bravo"), ("data/c.txt", "charlie"),
            ("models/x/y.ski", Model), ("models/version.sw", "5 0\r\n"));
        // The client: a.txt current, b.txt missing, c.txt and one archive member changed, an older version.
        Write("element/data/a.txt", "alpha");
        Write("element/data/c.txt", "changed");
        // Older than the published 5 0.
        Write("config/element/version.sw", "4 0");
        foreach (string name in new[] { "configs.pck", "gfx.pck", "help/script.pck" }) PckInventory.For(game.Id).CreateEmpty(Client("element/" + name));
        string seed = Path.Combine(temp, "seed.pck"), member = Path.Combine(temp, "member"), marker = Path.Combine(temp, "marker");
        PckInventory.For(game.Id).CreateEmpty(seed);
        File.WriteAllText(member, "old model");
        // The archive marker already reads 5 0, so only the model member differs there.
        File.WriteAllText(marker, "5 0\r\n");
        using var empty = new AngelicaArchive(seed, game.Id);
        // A constructor cannot await, so the rebuild is waited on synchronously.
        empty.Rebuild(Client("element/models.pck"), new Dictionary<string, string> { ["models/x/y.ski"] = member, ["models/version.sw"] = marker }, default).GetAwaiter().GetResult();
    }

    public void Dispose() { feed.Dispose(); Directory.Delete(temp, true); }

    string Client(string relative) => Path.Combine(root, relative);
    void Write(string relative, string text) { Directory.CreateDirectory(Path.GetDirectoryName(Client(relative))!); File.WriteAllText(Client(relative), text); }
    Task<CpwReport> Run(bool repair, bool differencesOnly = false, CpwGame? with = null, HttpMessageHandler? handler = null)
        => CpwService.Run(game, with ?? config, root, feed.Url, repair, progress, ct, handler, differencesOnly: differencesOnly);
    Task Ready() => ClientReadiness.RequireCurrent(game, config, root, feed.Url, ct);
    Task<bool> Available() => new AutomaticGameUpdate(game, root, null!, config, feed.Url, false).Available(ct);
    CpwVerified Proof() => JsonSerializer.Deserialize<CpwVerified>(File.ReadAllText(Client(".lanvevex-cpw/verified.json")))!;
    static string Status(CpwReport report, string path) => report.Files.Single(f => f.Path == path).Status;

    string Member(string resource)
    {
        using var archive = new AngelicaArchive(Client("element/models.pck"), game.Id);
        var output = new MemoryStream();
        archive.Export(archive.Entries[resource], output, default).GetAwaiter().GetResult();
        return System.Text.Encoding.UTF8.GetString(output.ToArray());
    }

    /// <summary>Every client file and its hash, launcher state left out.</summary>
    Dictionary<string, string> Snapshot() => Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
        .Where(f => !Path.GetRelativePath(root, f).StartsWith(".lanvevex"))
        .ToDictionary(f => Path.GetRelativePath(root, f), f => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f))));

    [Fact]
    public async Task VerifyReportsRepairFixesAndPlayGateFollowsTheProof()
    {
        var before = Snapshot();
        CpwReport report = await Run(false);
        Assert.Equal("OK", Status(report, "element/data/a.txt"));
        Assert.Equal("Missing", Status(report, "element/data/b.txt"));
        Assert.Equal("Changed", Status(report, "element/data/c.txt"));
        // Archive members report as archive::member; the archive itself reports Covered.
        Assert.Equal("Changed", Status(report, "element/models.pck::models/x/y.ski"));
        Assert.Equal("Covered", Status(report, "element/models.pck"));
        // Verification without repair writes nothing to the client.
        Assert.Equal(before, Snapshot());
        // Without a proof, Play is refused.
        await Assert.ThrowsAsync<IOException>(Ready);

        report = await Run(true);
        Assert.All(report.Files, f => Assert.True(f.Status is "OK" or "Covered", f.Path + " " + f.Status));
        Assert.Equal("bravo", File.ReadAllText(Client("element/data/b.txt")));
        Assert.Equal("charlie", File.ReadAllText(Client("element/data/c.txt")));
        Assert.Equal(Model, Member("models/x/y.ski"));
        Assert.Equal("5 0", GameCatalog.Version(game, root));
        CpwVerified proof = Proof();
        Assert.Equal((5, "element/files.md5", feed.Url), (proof.Revisions["element"], proof.ManifestPaths!["element"], proof.Server));
        await Ready();
        // The proof is at the feed's revision, so no update is offered.
        Assert.False(await Available());

        // A file altered after the proof shows in the next verification, and Play is refused.
        File.AppendAllText(Client("element/data/a.txt"), "!");
        Assert.Equal("Changed", Status(await Run(false), "element/data/a.txt"));
        await Assert.ThrowsAsync<IOException>(Ready);
    }

    [Fact]
    public async Task SecondRunTrustsUnchangedStampsAndDownloadsNothing()
    {
        await Run(true);
        feed.Requests.Clear();
        await Run(true);
        // Only the pid, the version, the list and the version again are fetched; no file bodies.
        Assert.Equal(["info/pid", "element/version", "element/files.md5", "element/version"], feed.Requests);

        // Same size and write time: the baseline proves it unchanged, so it is not hashed again.
        string path = Client("element/data/a.txt");
        DateTime written = File.GetLastWriteTimeUtc(path);
        // "ALPHA" has the same 5-byte length as "alpha", and the write time is put back.
        File.WriteAllText(path, "ALPHA");
        File.SetLastWriteTimeUtc(path, written);
        Assert.Equal("OK", Status(await Run(false), "element/data/a.txt"));
        // A write time one second off forces a rehash, which finds the new content.
        File.SetLastWriteTimeUtc(path, written.AddSeconds(1));
        Assert.Equal("Changed", Status(await Run(false), "element/data/a.txt"));
    }

    [Fact]
    public async Task DifferencesOnlyUpdateAppliesTheIncrementalList()
    {
        // Differences-only needs an earlier proof to start from.
        await Assert.ThrowsAsync<CpwBaselineRequiredException>(() => Run(true, differencesOnly: true));
        await Run(true);
        long size = new FileInfo(Client("element/models.pck")).Length;
        // Revision 6 based on 5, served as element/v-5.inc.
        feed.Publish(6, 5, ("data/c.txt", "charlie 6"), ("models/version.sw", "6 0\r\n"));
        Assert.True(await Available());
        feed.Requests.Clear();

        CpwReport report = await Run(true, differencesOnly: true);
        Assert.All(report.Files, f => Assert.True(f.Status is "OK" or "Covered", f.Path + " " + f.Status));
        Assert.Contains("element/v-5.inc", feed.Requests);
        Assert.DoesNotContain("element/files.md5", feed.Requests);
        Assert.Equal("charlie 6", File.ReadAllText(Client("element/data/c.txt")));
        // The archive's version marker is rewritten in place, not by a rebuild.
        Assert.Equal("6 0\r\n", Member("models/version.sw"));
        // "6 0\r\n" is as long as "5 0\r\n", so the archive keeps its length.
        Assert.Equal(size, new FileInfo(Client("element/models.pck")).Length);
        Assert.Equal("6 0", GameCatalog.Version(game, root));
        Assert.Equal((6, "element/v-5.inc"), (Proof().Revisions["element"], Proof().ManifestPaths!["element"]));
        await Ready();
        Assert.False(await Available());
    }

    [Fact]
    public async Task AutomaticUpdateRepairsAClientWithoutBaselineAndBlocksItOnlyWhenThatRepairFails()
    {
        var blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A Pid of another game makes the repair fail, and its key is then blocked.
        var failing = new AutomaticGameUpdate(game, root, null!, config with { Pid = "another-game" }, feed.Url, false);
        await Assert.ThrowsAsync<IOException>(() => failing.Apply(false, blocked, progress, ct));
        Assert.Equal([failing.Key], blocked);

        blocked.Clear();
        // The client built in the constructor has no proof, so this run repairs it first.
        await new AutomaticGameUpdate(game, root, null!, config, feed.Url, false).Apply(false, blocked, progress, ct);
        Assert.Empty(blocked);
        await Ready();
    }

    [Fact]
    public async Task ListWithAnotherKeyOrServerOfAnotherGameIsRefusedAndNothingChanges()
    {
        var before = Snapshot();
        using var other = RSA.Create(1024);
        // A list checked against another key fails verification before anything is written.
        await Assert.ThrowsAsync<CryptographicException>(() => Run(true, with: config with { PublicKeyPem = other.ExportSubjectPublicKeyInfoPem() }));
        await Assert.ThrowsAsync<IOException>(() => Run(true, with: config with { Pid = "another-game" }));
        Assert.Equal(before, Snapshot());
        Assert.False(File.Exists(Client(".lanvevex-cpw/verified.json")));
    }

    [Fact]
    public async Task PublicationChangingDuringTheRunLeavesTheClientUnchanged()
    {
        var before = Snapshot();
        // Publishing revision 6 as soon as the list is served changes the publication under the
        // running update.
        feed.Served = path => { if (path == "element/files.md5") feed.Publish(6, null, ("data/a.txt", "alpha 6")); };
        // With a handler of its own the run is not retried.
        var error = await Assert.ThrowsAsync<IOException>(() => Run(true, handler: new HttpClientHandler()));
        Assert.Contains("still being updated", error.Message);
        Assert.Equal(before, Snapshot());
    }

    [Fact]
    public async Task ManualPatchUpdatesTheClientFromItsOwnVersion()
    {
        await Run(true);
        // Based on 5, the client's version after the repair above.
        feed.Publish(6, 5, ("data/c.txt", "charlie 6"), ("models/x/y.ski", "model 6"));
        string patch = Path.Combine(temp, "patch.zup");
        feed.Zip(patch);
        feed.Requests.Clear();

        // Apply is synchronous, so Task.Run keeps it off the test's own thread.
        CpwReport report = await Task.Run(() => ManualPatch.Apply(game, config, root, patch, progress, ct), ct);
        // The patch file alone supplies the update; the feed receives no requests.
        Assert.Empty(feed.Requests);
        Assert.All(report.Files, f => Assert.True(f.Status is "OK" or "Covered", f.Path + " " + f.Status));
        Assert.Equal("charlie 6", File.ReadAllText(Client("element/data/c.txt")));
        Assert.Equal("model 6", Member("models/x/y.ski"));
        Assert.Equal("6 0", GameCatalog.Version(game, root));
    }
}
