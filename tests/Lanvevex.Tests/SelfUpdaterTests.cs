using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lanvevex.Tests.Support;
using Lanvevex.Updates;
using Xunit;
using static Lanvevex.Tests.Support.ReleaseFixture;

namespace Lanvevex.Tests;

/// <summary>
/// Drives SelfUpdater against a feed served by the test and the fixture's temp install. Shares the
/// helper's collection because the helper refuses to work while another "LANVEVEX Launcher" runs.
/// </summary>
[Collection(nameof(UpdateHelperTests))]
public sealed class SelfUpdaterTests : IDisposable
{
    const string PackageUrl = "https://example.invalid/launcher.zip";
    /// <summary>
    /// Self-update jobs are written under the user's local app data, outside the fixture's temp
    /// root, so deleting the fixture does not remove them.
    /// </summary>
    static readonly string SelfUpdates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANVEVEX", "Launcher", "SelfUpdates");
    static string[] Entries() => Directory.Exists(SelfUpdates) ? Directory.GetFileSystemEntries(SelfUpdates) : [];
    /// <summary>
    /// Taken before the test does anything, so Dispose removes only the entries this test added and
    /// leaves any that were already there.
    /// </summary>
    readonly string[] before = Entries();
    readonly ReleaseFixture fx = new();
    readonly Dictionary<string, byte[]> served = new();

    public void Dispose()
    {
        // An entry may be a job folder or a plain file, and each needs its own delete call.
        foreach (var entry in Entries().Except(before)) if (Directory.Exists(entry)) Directory.Delete(entry, true); else File.Delete(entry);
        fx.Dispose();
    }

    /// <summary>
    /// Answers from the dictionary by absolute URI. Any other URL gets a 404, so a test never
    /// reaches the network.
    /// </summary>
    sealed class Feed(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(files.TryGetValue(request.RequestUri!.AbsoluteUri, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    /// <summary>Serves the fixture's staged files as a zip package and, at the feed URL, a release signed for it.</summary>
    ReleaseManifest Serve(UpdateConfiguration config, string version, Func<ReleaseManifest, ReleaseManifest>? change = null, RSA? signer = null)
    {
        string zip = Path.Combine(fx.Root, "launcher.zip");
        // The package is zipped from staging, so the size and hash in the manifest describe the
        // exact bytes served.
        ZipFile.CreateFromDirectory(fx.Staging, zip);
        byte[] package = served[PackageUrl] = File.ReadAllBytes(zip);
        var manifest = fx.Manifest(version) with { Url = PackageUrl, Size = package.Length, Sha256 = Convert.ToHexString(SHA256.HashData(package)) };
        // The change runs after size and hash are set, so a test can break either one and the
        // result is still signed.
        manifest = change?.Invoke(manifest) ?? manifest;
        // Signed with the fixture's configured key unless another signer is given.
        served[config.ManifestUrl] = Encoding.UTF8.GetBytes(fx.Sign(manifest, signer));
        return manifest;
    }

    /// <summary>Checks and prepares release 1.0.1 for the install, which carries the built helper in updater/ under its Windows name; returns the plan.</summary>
    async Task<string> Prepared()
    {
        string updater = Directory.CreateDirectory(Path.Combine(fx.Install, "updater")).FullName;
        // The built helper comes from the test output. An apphost without an extension takes the
        // Windows exe name, and other files keep their own names.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "LANVEVEX Updater*").Append(Path.Combine(AppContext.BaseDirectory, "Lanvevex.Updates.dll")))
            File.Copy(file, Path.Combine(updater, Path.GetExtension(file) == "" ? "LANVEVEX Updater.exe" : Path.GetFileName(file)));
        var config = SelfUpdater.Configuration(fx.Install)!;
        Serve(config, "1.0.1");
        var update = await SelfUpdater.Check(config, default, new Feed(served), fx.Install);
        Assert.Equal("1.0.1", update?.manifest.Version);
        return await SelfUpdater.Prepare(update!.Value.manifest, update.Value.location, new Progress<TransferProgress>(), default, new Feed(served), fx.Install);
    }

    [Fact]
    public async Task LauncherStagesNewerReleaseAndHandsOffToHelperThatAppliesIt()
    {
        string plan = await Prepared(), job = Path.GetDirectoryName(plan)!, staged = Path.Combine(job, "staging");
        Assert.Equal(Fingerprint(fx.Staging), Fingerprint(staged));
        var parent = JsonSerializer.Deserialize<UpdatePlan>(File.ReadAllText(plan))!;
        // The plan names this process as the parent, because Prepare runs inside it.
        Assert.Equal((Environment.ProcessId, false), (parent.ParentPid, parent.Recover));
        // What Windows gives without help: the zip keeps no Unix mode for the stand-in exe, and the
        // launcher exits after the hand-off, which the test host cannot, so its pid is made one that is gone.
        File.SetUnixFileMode(Path.Combine(staged, Exe), File.GetUnixFileMode(Path.Combine(staged, Exe)) | UnixFileMode.UserExecute);
        File.WriteAllText(plan, JsonSerializer.Serialize(parent with { ParentPid = int.MaxValue }));

        await SelfUpdater.Handoff(plan);

        string result = Path.Combine(job, "result.txt");
        // Handoff may return before the helper has written its result, so the test polls for up to
        // 60 s.
        for (var deadline = DateTime.UtcNow.AddSeconds(60); !File.Exists(result) && DateTime.UtcNow < deadline;) await Task.Delay(100);
        Assert.Equal("Updated to 1.0.1", File.ReadAllText(result));
        Assert.Equal(Fingerprint(fx.Staging), Fingerprint(fx.Install));
    }

    [Fact]
    public async Task HandoffFailsWhenHelperStopsBeforeTakingOver()
    {
        string plan = await Prepared(), job = Path.GetDirectoryName(plan)!, old = Fingerprint(fx.Install);
        // Staging is altered after Prepare has verified it, so only the helper's own check can
        // catch this.
        File.AppendAllText(Path.Combine(job, "staging", Exe), "# tampered\n");

        // The helper stops before taking over, so Handoff throws, and the helper's reason is still
        // written to result.txt.
        await Assert.ThrowsAsync<IOException>(() => SelfUpdater.Handoff(plan));

        Assert.Contains("Release file failed verification: " + Exe, File.ReadAllText(Path.Combine(job, "result.txt")));
        Assert.Equal(old, Fingerprint(fx.Install));
    }

    [Theory]
    [InlineData("repeated")]
    [InlineData("failed before")]
    [InlineData("foreign key")]
    public async Task CheckOffersOnlyNewerTrustedReleaseNotFailedBefore(string fault)
    {
        var config = SelfUpdater.Configuration(fx.Install)!;
        using var foreign = RSA.Create(2048);
        // "repeated" serves the running version, which is not newer than the install.
        var manifest = Serve(config, fault == "repeated" ? SelfUpdater.CurrentVersion.ToString() : "1.0.1", signer: fault == "foreign key" ? foreign : null);
        // The marker holds the package hash, and a release with that hash is not offered again.
        if (fault == "failed before") File.WriteAllText(Path.Combine(fx.Install, ".lanvevex-failed-release"), manifest.Sha256);

        var check = SelfUpdater.Check(config, default, new Feed(served), fx.Install);

        // A foreign signature throws. The other two faults give null.
        if (fault == "foreign key") Assert.Equal("Release signature is invalid.", (await Assert.ThrowsAsync<InvalidDataException>(() => check)).Message);
        else Assert.Null(await check);
    }

    [Theory]
    [InlineData("size", "Update download size differs from its signed manifest.")]
    [InlineData("hash", "Download checksum mismatch.")]
    public async Task PrepareStagesNothingFromPackageThatDiffersFromManifest(string fault, string reason)
    {
        var config = SelfUpdater.Configuration(fx.Install)!;
        // Either the size is one byte too large or the hash is all zeros. The manifest is still
        // validly signed, so only the download comparison can catch it.
        Serve(config, "1.0.1", m => fault == "size" ? m with { Size = m.Size + 1 } : m with { Sha256 = new string('0', 64) });
        var update = (await SelfUpdater.Check(config, default, new Feed(served), fx.Install))!.Value;

        var error = await Assert.ThrowsAsync<IOException>(() => SelfUpdater.Prepare(update.manifest, update.location, new Progress<TransferProgress>(), default, new Feed(served), fx.Install));

        Assert.Equal(reason, error.Message);
        // A refused package must leave no new job folder under SelfUpdates.
        Assert.DoesNotContain(Entries().Except(before), Directory.Exists);
    }

    [Fact]
    public void InstallWithoutUpdateJsonHasNoFeed()
    {
        // Without launcher-update.json, Configuration returns null and does not throw.
        File.Delete(Path.Combine(fx.Install, "launcher-update.json"));
        Assert.Null(SelfUpdater.Configuration(fx.Install));
    }
}
