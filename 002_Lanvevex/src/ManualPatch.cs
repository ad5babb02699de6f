namespace Lanvevex;

// Declared with the shape its callers need; written in its own issue, it throws until then.

public sealed class ManualPatch : HttpMessageHandler
{
    public Task CopyResource(string relative, string destination, long limit, CancellationToken ct, Action<long, long>? progress) => throw new NotImplementedException();
    public static CpwReport Apply(GameProfile game, CpwGame config, string root, string patchFile, IProgress<TransferProgress> progress, CancellationToken ct) => throw new NotImplementedException();
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => throw new NotSupportedException();
}
