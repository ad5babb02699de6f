using Lanvevex.Updates;

namespace Lanvevex;

// Declared with the shape its callers need; written in its own issue, it throws until then.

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
