using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Lanvevex;

/// <summary>
/// The previous successful CPW full-file verification. Its hashes are installation truth; file
/// timestamps are only proof that the same file bytes are still the bytes that were hashed.
/// </summary>
public sealed record CpwBaseline(DateTime CheckedUtc, Dictionary<string, string> Entries,
    Dictionary<string, CpwFileStamp> Files)
{
    private readonly Dictionary<string, bool> unchangedFiles = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Length and last physical write time, not merely a filesystem date to the second.</summary>
    public static CpwFileStamp Stamp(string root, string relative)
    {
        var file = new FileInfo(SafeFiles.Under(root, relative));
        return file.Exists ? new(file.Length, file.LastWriteTimeUtc.Ticks) : null;
    }

    public bool Matches(string root, string identity, string md5)
    {
        if (!Entries.TryGetValue(identity, out var expected) ||
            !expected.Equals(md5, StringComparison.OrdinalIgnoreCase)) return false;
        // An identity is "file::member"; the part before the first "::", or the whole string,
        // names the physical file.
        var relative = identity.Split("::", 2)[0];
        // Results are cached per file, so every identity inside one package costs one stamp check;
        // the cache lives as long as this baseline.
        if (unchangedFiles.TryGetValue(relative, out var unchanged)) return unchanged;
        if (!Files.TryGetValue(relative, out var stored) || stored != Stamp(root, relative))
            return unchangedFiles[relative] = false;
        // A package and index are one verification unit; one without the other must be hashed.
        if (relative.EndsWith(".pck", StringComparison.OrdinalIgnoreCase))
        {
            var index = Path.ChangeExtension(relative, ".pkx");
            Files.TryGetValue(index, out var storedIndex);
            // If the index is missing both when captured and now, both stamps are null and the
            // package still counts as unchanged.
            if (storedIndex != Stamp(root, index)) return unchangedFiles[relative] = false;
        }
        return unchangedFiles[relative] = true;
    }

    public static CpwBaseline Load(string path, CpwVerified proof, string game, string server, string key)
    {
        if (proof?.Game != game || proof.Server != server || proof.KeyHash != key) return null;
        try
        {
            var saved = JsonSerializer.Deserialize<CpwBaseline>(File.ReadAllText(path));
            // A saved baseline counts only if its check time equals the recorded proof.
            // Deserialized dictionaries use the default comparer, so they are rebuilt
            // case-insensitive.
            return saved?.CheckedUtc == proof.CheckedUtc ? saved with
            {
                Entries = new(saved.Entries, StringComparer.OrdinalIgnoreCase),
                Files = new(saved.Files, StringComparer.OrdinalIgnoreCase)
            } : null;
        } catch (IOException) { return null; } catch (JsonException) { return null; }
    }

    /// <summary>Captures physical stamps for every indexed file and its companion index.</summary>
    public static CpwBaseline Capture(string root, DateTime date, Dictionary<string, string> entries)
    {
        var stamps = new Dictionary<string, CpwFileStamp>(StringComparer.OrdinalIgnoreCase);
        var names = entries.Keys.Select(k => k.Split("::", 2)[0]).Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names)
        {
            var stamp = Stamp(root, name);
            // Missing files get no stamp, so Matches later rejects them and they are hashed.
            if (stamp is not null) stamps[name] = stamp;
            if (!name.EndsWith(".pck", StringComparison.OrdinalIgnoreCase)) continue;
            var index = Path.ChangeExtension(name, ".pkx");
            var paired = Stamp(root, index);
            if (paired is not null) stamps[index] = paired;
        }
        return new(date, entries, stamps);
    }
}

/// <summary>The fingerprint of a complete final live index as CPW publishes it.</summary>
public sealed record CpwFingerprint(string Sha256, string PackedMd5);

/// <summary>CPW's transition index: the files, hashes and operations for one step.</summary>
public sealed record CpwList(int Revision, int? From, CpwEntry[] Entries);

public sealed record CpwEntry(string Path, string EncodedPath, string Md5, char Operation);

/// <summary>CPW's download progress, adapted by the launcher into the shared transfer progress.</summary>
internal sealed class CpwDownloadProgress
{
    private readonly IProgress<TransferProgress> output;
    private readonly bool localPatch;
    private readonly Stopwatch watch = Stopwatch.StartNew();
    private bool shown;

    public CpwDownloadProgress(IProgress<TransferProgress> output, bool localPatch = false)
    {
        this.output = output;
        this.localPatch = localPatch;
    }

    private readonly Dictionary<string, (string Name, long Done, long Total)> active = new();
    private readonly object gate = new();
    private long received;

    public void Update(string id, string name, long done, long total)
    {
        lock (gate)
        {
            var before = active.TryGetValue(id, out var current) ? current.Done : 0;
            // A smaller done than last time means the transfer restarted, so its new bytes are
            // counted again rather than subtracted; e.g. 500 then 200 adds 200.
            received += done >= before ? done - before : done;
            active[id] = (name, done, total);
            Show();
        }
    }

    public void End(string id)
    {
        lock (gate)
        {
            active.Remove(id);
            Show();
        }
    }

    private void Show()
    {
        if (active.Count == 0)
        {
            // The completion report is sent only if progress was shown.
            if (shown) output.Report(new TransferProgress("", 0, 0, true, true, "bytes"));
            shown = false; return;
        }
        // Throttles reports to one per 100 ms, except the first after the list was empty.
        if (shown && watch.ElapsedMilliseconds < 100) return;
        shown = true;
        watch.Restart();
        output.Report(new((localPatch ? "Reading local patch file: " : "Downloading ") + active.Values.First().Name +
            " (" + active.Count + ")", active.Values.Sum(v => v.Done),
            active.Values.All(v => v.Total > 0) ? active.Values.Sum(v => Math.Max(v.Done, v.Total)) : 0,
            true, false, "bytes",
            localPatch ? TransferStage.Patching : TransferStage.Downloading, received));
    }
}
