using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace Lanvevex;

/// <summary>
/// Downloads a full client archive over several ranged connections. The archive grows in
/// &lt;destination&gt;.part; &lt;destination&gt;.segments\state.json records the source, its strong validator
/// and a SHA-256 per finished segment, so a later run fetches only what is missing.
/// </summary>
public static class SegmentedDownload
{
    /// <summary>A ranged request was answered with something else: If-Range no longer matched.</summary>
    sealed class Changed : Exception;

    public static async Task Run(ClientInstaller network, string url, string destination, IProgress<TransferProgress> progress, CancellationToken ct)
    {
        // A finished archive stays until ClearCompleted, so a retried installation does not fetch it again.
        if (File.Exists(destination)) return;
        // A changed server file drops the old pieces and starts over, once.
        try { await Attempt(network, url, destination, false, progress, ct); }
        catch (Changed)
        {
            try { await Attempt(network, url, destination, true, progress, ct); }
            catch (Changed) { throw new IOException("The archive changed on the server during the download. Retry."); }
        }
    }
    /// <summary>Removes the archive, its partial file and its segment state.</summary>
    public static void ClearCompleted(string destination)
    {
        File.Delete(destination);
        File.Delete(destination + ".part");
        if (Directory.Exists(destination + ".segments")) Directory.Delete(destination + ".segments", true);
    }
    static async Task Attempt(ClientInstaller network, string url, string destination, bool fresh, IProgress<TransferProgress> progress, CancellationToken ct)
    {
        var uri = ClientInstaller.Https(url);
        string part = destination + ".part", statePath = Path.Combine(destination + ".segments", "state.json");
        Directory.CreateDirectory(destination + ".segments");
        DownloadState? state = null;
        if (!fresh && File.Exists(statePath)) try { state = JsonSerializer.Deserialize<DownloadState>(File.ReadAllText(statePath)); } catch (JsonException) { }
        if (state is null || state.Url != url || !state.Direct && (!File.Exists(part) || new FileInfo(part).Length != state.Length))
        {
            using (var probe = await network.Get(uri, 0, null, ct))
            {
                long length = probe.Content.Headers.ContentLength ?? 0;
                var tag = probe.Headers.ETag;
                // Segments are joined only under a strong validator, with byte ranges and a known
                // length. A web page goes the direct way too, where Download rejects it.
                bool direct = tag is not { IsWeak: false } || !probe.Headers.AcceptRanges.Contains("bytes") || length <= 0 || probe.Content.Headers.ContentType?.MediaType?.Contains("text/html") == true;
                // About 256 segments of 1 to 64 MiB.
                state = new(url, length, tag?.ToString() ?? "", (int)Math.Clamp(length / 256, 1 << 20, 64 << 20), [], direct);
            }
            if (!state.Direct)
            {
                SafeFiles.RequireSpace(destination, state.Length);
                using (var file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None)) file.SetLength(state.Length);
                // The validator of an earlier direct download must not resume into this file.
                File.Delete(part + ".json");
            }
            SafeFiles.AtomicJson(statePath, state);
        }
        if (state.Direct) { await network.Download(url, destination, "", progress, ct); return; }
        int count = (int)((state.Length + state.SegmentSize - 1) / state.SegmentSize);
        long Start(int index) => (long)index * state.SegmentSize;
        long Size(int index) => Math.Min(state.SegmentSize, state.Length - Start(index));
        var gate = new object(); var clock = Stopwatch.StartNew(); long done = 0, received = 0;
        using (var handle = File.OpenHandle(part, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, FileOptions.Asynchronous))
        {
            // Each finished segment is read back and checked against its hash; one that no longer
            // matches is fetched again.
            var buffer = new byte[128 * 1024];
            foreach (var (index, hash) in state.Hashes.ToArray())
            {
                if (await Hash(handle, Start(index), Size(index), buffer, ct) == hash) done += Size(index); else state.Hashes.Remove(index);
                progress.Report(new("Checking downloaded pieces", done, state.Length, Stage: TransferStage.Verifying));
            }
            SafeFiles.AtomicJson(statePath, state);
            var missing = new ConcurrentQueue<int>(Enumerable.Range(0, count).Where(index => !state.Hashes.ContainsKey(index)));
            // 0 is Automatic: four connections.
            int connections = DownloadConnections.Value is > 0 and var chosen ? chosen : 4;
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var workers = Enumerable.Range(0, Math.Min(connections, missing.Count)).Select(_ => Task.Run(async () =>
            {
                try { while (missing.TryDequeue(out int index)) await Fetch(index, stop.Token); }
                catch { stop.Cancel(); throw; }
            })).ToArray();
            try { await Task.WhenAll(workers); }
            catch when (!ct.IsCancellationRequested)
            {
                // The first real failure is reported, not the cancellations it caused in the other workers.
                var failure = workers.Select(w => w.Exception?.InnerException).FirstOrDefault(e => e is not null and not OperationCanceledException);
                if (failure is null) throw;
                ExceptionDispatchInfo.Throw(failure);
            }
            async Task Fetch(int index, CancellationToken token)
            {
                long first = Start(index), size = Size(index), written = 0;
                using var response = await network.Range(uri, first, first + size - 1, state.Validator, token);
                if (response.StatusCode != HttpStatusCode.PartialContent) throw new Changed();
                if (response.Content.Headers.ContentRange is not { From: var from, To: var to, Length: var total } || from != first || to != first + size - 1 || total != state.Length) throw new IOException("Invalid download resume response.");
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var data = new byte[128 * 1024];
                await using var input = await response.Content.ReadAsStreamAsync(token);
                for (int n; (n = await ClientInstaller.Read(input, data, token)) > 0;)
                {
                    if (written + n > size) throw new IOException("Download exceeds advertised size.");
                    await RandomAccess.WriteAsync(handle, data.AsMemory(0, n), first + written, token);
                    hash.AppendData(data, 0, n); written += n;
                    Interlocked.Add(ref done, n); Interlocked.Add(ref received, n);
                    lock (gate) if (clock.ElapsedMilliseconds > 100) { progress.Report(new("Downloading client", Interlocked.Read(ref done), state.Length, NetworkBytes: Interlocked.Read(ref received))); clock.Restart(); }
                }
                if (written != size) throw new IOException("Incomplete download. Retry to resume.");
                lock (gate) { state.Hashes[index] = Convert.ToHexString(hash.GetHashAndReset()); SafeFiles.AtomicJson(statePath, state); }
            }
        }
        File.Move(part, destination, true);
        progress.Report(new("Download complete", state.Length, state.Length));
    }
    static async Task<string> Hash(SafeFileHandle handle, long first, long size, byte[] buffer, CancellationToken ct)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        for (long read = 0, n; read < size; read += n)
        {
            n = await RandomAccess.ReadAsync(handle, buffer.AsMemory(0, (int)Math.Min(buffer.Length, size - read)), first + read, ct);
            if (n == 0) break;
            hash.AppendData(buffer, 0, (int)n);
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }
}
