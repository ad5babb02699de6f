namespace Lanvevex;

// Declared with the shape its callers need; written in its own issue, it throws until then.

public static class SegmentedDownload
{
    public static Task Run(ClientInstaller network, string url, string destination, IProgress<TransferProgress> progress, CancellationToken ct) => throw new NotImplementedException();
    public static void ClearCompleted(string destination) => throw new NotImplementedException();
}
