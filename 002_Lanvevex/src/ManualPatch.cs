using System.IO.Compression;

namespace Lanvevex;

/// <summary>
/// A local .zup/.zip patch holding the patch server's files under their server paths
/// (info/pid, element/version, element/v-N.inc and the payloads). CpwTransport reads them through
/// CopyResource instead of sending requests.
/// </summary>
public sealed class ManualPatch(string patchFile) : HttpMessageHandler
{
    readonly ZipArchive archive = ZipFile.OpenRead(patchFile);

    public async Task CopyResource(string relative, string destination, long limit, CancellationToken ct, Action<long, long>? progress)
    {
        ZipArchiveEntry entry = archive.GetEntry(relative) ?? throw new FileNotFoundException("The manual patch does not contain " + relative + ".");
        if (entry.Length > limit) throw new IOException("CPW download exceeds limit.");
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        progress?.Invoke(0, entry.Length);
        await using (Stream input = entry.Open())
        await using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
            await CpwProtocol.CopyBounded(input, output, entry.Length, ct);
        progress?.Invoke(entry.Length, Math.Max(1, entry.Length));
    }

    /// <summary>Applies the patch's differences from the client's own version.</summary>
    public static CpwReport Apply(GameProfile game, CpwGame config, string root, string patchFile, IProgress<TransferProgress> progress, CancellationToken ct)
    {
        if (!int.TryParse(GameCatalog.Version(game, root).Split(' ')[0], out int from)) throw new IOException("Cannot determine the current client version.");
        using var patch = new ManualPatch(patchFile);
        return CpwService.Run(game, config, root, "http://manual-patch/", true, progress, ct, patch, from).GetAwaiter().GetResult();
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) archive.Dispose();
        base.Dispose(disposing);
    }
}
