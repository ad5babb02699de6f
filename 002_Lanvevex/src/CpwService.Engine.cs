namespace Lanvevex;

// Declared with the shape its callers need; written in its own issue, it throws until then.

public static partial class CpwService
{
    static Task<CpwReport> RunAttempt(GameProfile game, CpwGame config, string root, string url, bool repair, IProgress<TransferProgress> progress, CancellationToken ct, HttpMessageHandler? handler, int? manualFrom, bool differencesOnly) => throw new NotImplementedException();
}
