using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;
using Xunit;

namespace Lanvevex.Tests;

/// <summary>
/// The full client download (J23/J30) against an archive served over HTTPS on 127.0.0.1 with byte
/// ranges and a strong ETag, then unpacking and committing a client (J23/J24) and the empty-folder
/// rule (J22).
/// </summary>
public sealed class DownloadTests : IAsyncLifetime
{
    const int MiB = 1 << 20;
    readonly string folder = Directory.CreateTempSubdirectory("lanvevex-download-").FullName;
    readonly X509Certificate2 certificate = SelfSigned();
    WebApplication? server;
    string url = "";
    // What the server serves now; a test changes it between runs. 5 MiB and a bit gives six 1 MiB segments.
    byte[] archive = Bytes(5 * MiB + 12345, 1);
    string etag = "\"v1\"";
    bool ranges = true;
    long failAt = -1;
    readonly ConcurrentQueue<long> requested = new();

    string Destination => Path.Combine(folder, ".lanvevex-downloads", "client.archive");

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the system pick a free port; the chosen address is read back once the server
        // has started.
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(certificate)));
        server = builder.Build();
        server.MapGet("/client.zip", (HttpContext context) =>
        {
            // Ranged requests are logged by their first byte; the one at failAt gets a server error.
            if (context.Request.GetTypedHeaders().Range?.Ranges.First().From is long from) { requested.Enqueue(from); if (from == failAt) return Results.StatusCode(500); }
            return Results.Bytes(archive, "application/octet-stream", entityTag: new EntityTagHeaderValue(etag), enableRangeProcessing: ranges);
        });
        await server.StartAsync();
        url = server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Single() + "/client.zip";
    }

    public async Task DisposeAsync()
    {
        await server!.DisposeAsync();
        Directory.Delete(folder, true);
    }

    static X509Certificate2 SelfSigned()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder(); names.AddIpAddress(IPAddress.Loopback); request.CertificateExtensions.Add(names.Build());
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }

    static byte[] Bytes(int length, int seed) { var data = new byte[length]; new Random(seed).NextBytes(data); return data; }

    async Task Download()
    {
        // Only the certificate made for this fixture is accepted, matched by thumbprint.
        using var network = new ClientInstaller(new HttpClientHandler { AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = (_, cert, _, _) => cert?.Thumbprint == certificate.Thumbprint });
        await SegmentedDownload.Run(network, url, Destination, new Progress<TransferProgress>(), CancellationToken.None);
    }

    /// <summary>A first run that the server breaks at the last segment; returns the segments it finished.</summary>
    async Task<int[]> Interrupted()
    {
        // 5 * MiB is the first byte of the sixth and last segment, so only that ranged request
        // gets a 500 and the other segments can finish.
        failAt = 5 * MiB;
        await Assert.ThrowsAsync<NetworkFailure>(Download);
        failAt = -1;
        // Cleared so the next run's log holds only its own requests.
        requested.Clear();
        // The state sits in a ".segments" folder beside the destination. Its Hashes keys are the
        // indices of finished segments.
        var state = JsonSerializer.Deserialize<DownloadState>(File.ReadAllText(Path.Combine(Destination + ".segments", "state.json")))!;
        Assert.NotEmpty(state.Hashes);
        return [.. state.Hashes.Keys];
    }

    [Fact]
    public async Task SegmentsJoinToTheExactArchiveAndClearCompletedRemovesThem()
    {
        await Download();
        Assert.Equal(archive, File.ReadAllBytes(Destination));
        // Segments may be requested in any order, so the log is sorted first. The six starts are
        // 0, 1 MiB, …, 5 MiB.
        Assert.Equal(Enumerable.Range(0, 6).Select(i => (long)i * MiB), requested.Order());
        SegmentedDownload.ClearCompleted(Destination);
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(Destination)!));
    }

    [Fact]
    public async Task AnInterruptedDownloadFetchesOnlyMissingOrDamagedSegments()
    {
        var finished = await Interrupted();
        // A finished segment whose bytes changed on disk fails its hash and is fetched again.
        using (var part = File.OpenWrite(Destination + ".part")) { part.Position = (long)finished[0] * MiB; part.WriteByte((byte)~archive[finished[0] * MiB]); }
        await Download();
        Assert.Equal(archive, File.ReadAllBytes(Destination));
        // The run should re-request the damaged segment and every segment that was unfinished, and
        // no other.
        Assert.Equal(Enumerable.Range(0, 6).Where(i => i == finished[0] || !finished.Contains(i)).Select(i => (long)i * MiB), requested.Order());
    }

    [Fact]
    public async Task ANewServerFileRestartsTheDownload()
    {
        await Interrupted();
        // The length stays the same but the bytes and ETag change, so resuming with the old
        // segments would produce a wrong file.
        archive = Bytes(archive.Length, 2); etag = "\"v2\"";
        await Download();
        Assert.Equal(archive, File.ReadAllBytes(Destination));
    }

    [Fact]
    public async Task AServerWithoutRangesIsDownloadedDirectly()
    {
        ranges = false;
        await Download();
        Assert.Equal(archive, File.ReadAllBytes(Destination));
        // Only ranged requests are logged, so an empty log shows that no Range header was sent.
        Assert.Empty(requested);
    }

    [Fact]
    public async Task AWrappedClientArchiveIsUnpackedAndCommittedBesideTheDownloadCache()
    {
        string target = Path.Combine(folder, "JD"), zip = Path.Combine(folder, "client.zip");
        Directory.CreateDirectory(Path.Combine(target, ".lanvevex-downloads"));
        using (var file = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var name in new[] { "element/elementclient64.exe", "element/models.pck", "patcher/patcher.exe" })
                using (var writer = new StreamWriter(file.CreateEntry("Release/Jade Dynasty/" + name).Open())) writer.Write(name);
        // As GameLibrary.Install: validate, unpack beside the target, flatten the wrapper, commit.
        FreshClientDestination.Validate(target, true);
        string staging = target + ".install-test";
        await ClientInstaller.Extract(zip, staging, new Progress<TransferProgress>(), CancellationToken.None);
        // Lifts the contents of "Release/Jade Dynasty" up to the staging root.
        ClientInstaller.NormalizeRoot(staging, Path.Combine(staging, "Release", "Jade Dynasty"));
        FreshClientDestination.Commit(staging, target);
        // The existing download cache folder survives the commit beside the client folders.
        Assert.Equal([".lanvevex-downloads", "element", "patcher"], Directory.EnumerateFileSystemEntries(target).Select(Path.GetFileName).Order());
        Assert.Equal("element/models.pck", File.ReadAllText(Path.Combine(target, "element", "models.pck")));
        Assert.False(Directory.Exists(staging));
    }

    [Fact]
    public void AFolderWithFilesIsRefused()
    {
        string target = Path.Combine(folder, "JD");
        Directory.CreateDirectory(Path.Combine(target, ".lanvevex-downloads"));
        // The download cache is allowed only while a download installs into the folder.
        Assert.Throws<IOException>(() => FreshClientDestination.Validate(target, false));
        File.WriteAllText(Path.Combine(target, "notes.txt"), "mine");
        Assert.Throws<IOException>(() => FreshClientDestination.Validate(target, true));
    }
}
