using System.Globalization;
using System.Net;

namespace Lanvevex;

/// <summary>A download or patch request that failed for a network reason the user can act on.</summary>
public sealed class NetworkFailure(string message, Exception? inner = null) : IOException(message, inner);

public static class NetworkErrors
{
    /// <summary>
    /// Sends a request; the timeout token ending first becomes a NetworkFailure, and so does a
    /// transport error. Cancellation by the caller propagates unchanged.
    /// </summary>
    public static async Task<HttpResponseMessage> Send(HttpClient http, HttpRequestMessage request, CancellationToken timeout, CancellationToken ct)
    {
        try { return await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new NetworkFailure("The server did not respond in time. Check your internet connection, VPN/proxy and firewall permissions for LANVEVEX Launcher, then retry."); }
        catch (HttpRequestException error) { throw new NetworkFailure("Could not connect to " + request.RequestUri?.Host + ". Check your internet connection, VPN/proxy and firewall permissions for LANVEVEX Launcher, then retry.", error); }
    }
    /// <summary>Throws a NetworkFailure carrying the HTTP status for any unsuccessful response.</summary>
    public static void Ensure(HttpResponseMessage response, Uri uri)
    {
        if (response.IsSuccessStatusCode) return;
        throw new NetworkFailure($"{uri.Host} answered HTTP {(int)response.StatusCode} ({response.ReasonPhrase}).",
            new HttpRequestException(response.ReasonPhrase, null, response.StatusCode));
    }
}

/// <summary>The download speed limit shared by every download; 0 bytes per second means unlimited.</summary>
public sealed class DownloadThrottle
{
    static string FileName => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANVEVEX", "Launcher", "download-limit.txt");
    public static DownloadThrottle Shared { get; } = new() { BytesPerSecond = Read(FileName, 0L, 1_000_000L) * 1024 };
    public long BytesPerSecond { get; private set; }
    readonly object gate = new();
    DateTime windowStart = DateTime.UtcNow;
    long windowBytes;
    /// <summary>Waits until the bytes just read fit under the limit since the current one-second window began.</summary>
    public async Task Consume(int bytes, CancellationToken ct)
    {
        TimeSpan wait;
        lock (gate)
        {
            long limit = BytesPerSecond;
            if (limit <= 0) return;
            var now = DateTime.UtcNow;
            if (now - windowStart > TimeSpan.FromSeconds(1)) { windowStart = now; windowBytes = 0; }
            windowBytes += bytes;
            wait = windowStart + TimeSpan.FromSeconds((double)windowBytes / limit) - now;
        }
        if (wait > TimeSpan.Zero) await Task.Delay(wait, ct);
    }
    /// <summary>Stores the limit in KB per second and applies it to running downloads at once.</summary>
    public static void Save(long kbPerSecond)
    {
        Write(FileName, kbPerSecond);
        lock (Shared.gate) { Shared.BytesPerSecond = kbPerSecond * 1024; Shared.windowStart = DateTime.UtcNow; Shared.windowBytes = 0; }
    }
    internal static long Read(string path, long fallback, long maximum)
    {
        try { return long.TryParse(File.ReadAllText(path), NumberStyles.None, CultureInfo.InvariantCulture, out long value) && value <= maximum ? value : fallback; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return fallback; }
    }
    internal static void Write(string path, long value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", value.ToString(CultureInfo.InvariantCulture));
        File.Move(path + ".tmp", path, true);
    }
}

/// <summary>How many connections a segmented download opens: 0 chooses automatically, otherwise 1 to 16.</summary>
public static class DownloadConnections
{
    static string FileName => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANVEVEX", "Launcher", "download-connections.txt");
    public static int Value { get; private set; } = (int)DownloadThrottle.Read(FileName, 0, 16);
    public static void Save(int value)
    {
        if (value is < 0 or > 16) throw new ArgumentOutOfRangeException(nameof(value));
        DownloadThrottle.Write(FileName, value);
        Value = value;
    }
}

/// <summary>Executables whose dependency check found nothing required, remembered until the file changes or the launcher restarts.</summary>
public static class DependencyChecks
{
    static readonly HashSet<string> passed = new(StringComparer.OrdinalIgnoreCase);
    static string Key(string exe) => Path.GetFullPath(exe) + "|" + File.GetLastWriteTimeUtc(exe).Ticks + "|" + new FileInfo(exe).Length;
    public static bool Passed(string exe) { lock (passed) return File.Exists(exe) && passed.Contains(Key(exe)); }
    public static void Remember(string exe) { lock (passed) passed.Add(Key(exe)); }
}

public static class TransferStages
{
    public static string Label(TransferStage stage) => stage.ToString();
    /// <summary>The stage a report names, or the one its message implies when it names none.</summary>
    public static TransferStage Resolve(TransferProgress p)
    {
        if (p.Stage is { } stage) return stage;
        string m = p.Message;
        bool Has(string word) => m.Contains(word, StringComparison.OrdinalIgnoreCase);
        return Has("download") ? TransferStage.Downloading : Has("unpack") || Has("archive file list") ? TransferStage.Extracting
            : Has("repair") ? TransferStage.Repairing : Has("verif") || Has("checking") ? TransferStage.Verifying
            : Has("patch") ? TransferStage.Patching : Has("install") || Has("cloning") ? TransferStage.Installing
            : Has("cleaning") ? TransferStage.Cleaning : TransferStage.Preparing;
    }
}
