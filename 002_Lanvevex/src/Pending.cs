using System.Diagnostics;
using Lanvevex.Updates;

namespace Lanvevex;

// The larger parts below are declared with the shape their callers need; each is written in its
// own issue and throws until then.

public static class SelfUpdater
{
    public static Version CurrentVersion => typeof(SelfUpdater).Assembly.GetName().Version!;
    public static string InstallDirectory => AppContext.BaseDirectory;
    public static bool AcknowledgeStartup() => throw new NotImplementedException();
    public static UpdateConfiguration? Configuration() => throw new NotImplementedException();
    public static Task<(ReleaseManifest manifest, string location)?> Check(UpdateConfiguration config, CancellationToken ct) => throw new NotImplementedException();
    public static Task<string> Prepare(ReleaseManifest manifest, string location, IProgress<TransferProgress> progress, CancellationToken ct) => throw new NotImplementedException();
    public static string PrepareRecovery() => throw new NotImplementedException();
    public static Task Handoff(string plan) => throw new NotImplementedException();
}

public static class SegmentedDownload
{
    public static Task Run(ClientInstaller network, string url, string destination, IProgress<TransferProgress> progress, CancellationToken ct) => throw new NotImplementedException();
    public static void ClearCompleted(string destination) => throw new NotImplementedException();
}

public static class FreshClientDestination
{
    public static string Validate(string folder, bool staging) => throw new NotImplementedException();
    public static void Commit(string staging, string target) => throw new NotImplementedException();
}

public sealed class SeiyaLoginPendingException(string message) : Exception(message);

public sealed class SeiyaLoginBridge(string root, string? accountName, string gameToken) : IDisposable
{
    public static bool IsSeiya(GameProfile game) => game.Id == "seiya-reborn";
    public static Task<bool> IsInstalled(string root) => throw new NotImplementedException();
    public Task<bool> ServeAsync(int pid) => throw new NotImplementedException();
    public void Dispose() { }
}

public sealed class ManualPatch : HttpMessageHandler
{
    public Task CopyResource(string relative, string destination, long limit, CancellationToken ct, Action<long, long>? progress) => throw new NotImplementedException();
    public static CpwReport Apply(GameProfile game, CpwGame config, string root, string patchFile, IProgress<TransferProgress> progress, CancellationToken ct) => throw new NotImplementedException();
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => throw new NotSupportedException();
}

public static partial class CpwService
{
    static Task<CpwReport> RunAttempt(GameProfile game, CpwGame config, string root, string url, bool repair, IProgress<TransferProgress> progress, CancellationToken ct, HttpMessageHandler? handler, int? manualFrom, bool differencesOnly) => throw new NotImplementedException();
}
