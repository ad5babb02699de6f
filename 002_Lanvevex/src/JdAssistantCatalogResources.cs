/*
 * Loads assistant catalog text from disk, from packed archives or from embedded resources.
 * ReadClient looks for name.cfg under the executable's Res/<Language> folder and decodes it as
 * UTF-16. If there is no loose file, it falls back to bundles in subfolders, unpacking them with
 * AngelicaArchive. Every call holds one semaphore, and results are cached under keys built from
 * the path, the language and file stamps, so a file whose size or write time changes misses the
 * cache. Read is separate and uncached: it tries override files under Assets/Buffs, then an
 * embedded manifest resource, then returns "".
 */
namespace Lanvevex;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

public static class JdAssistantCatalogResources
{
    /// <summary>
    /// Part of both the folder path and every cache key, so after a change, lookups miss entries
    /// cached under the old language.
    /// </summary>
    public static string Language { get; set; } = "en-US";
    /// <summary>
    /// One-slot semaphore awaited by every ReadClient call, so the two dictionaries are only
    /// touched by one caller at a time even across the awaited file reads.
    /// </summary>
    static readonly SemaphoreSlim cacheLock = new(1, 1);
    /// <summary>
    /// Maps a bundle's packed .cfg path, case-insensitively, to its uppercase path plus the archive
    /// stamp at the last unpack; a different stamp means the archive must be unpacked again.
    /// </summary>
    static readonly Dictionary<string, string> archiveKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Decoded text by key; entries are only removed when a bundle's entry is replaced after its
    /// archive changes.
    /// </summary>
    static readonly Dictionary<string, string> cache = new();

    /// <summary>
    /// Gives "length:ticks" of the last UTC write, e.g. "2048:&lt;ticks&gt;", or "missing", so
    /// creating, deleting, resizing or rewriting a file all change the stamp.
    /// </summary>
    static string Stamp(string path)
    {
        var file = new FileInfo(path);
        return file.Exists ? file.Length + ":" + file.LastWriteTimeUtc.Ticks : "missing";
    }

    public static async Task<string> ReadClient(string executable, string name)
    {
        // For an executable at Game\bin\game.exe and name "items", this gives
        // Game\bin\Res\en-US\items.cfg as a full path; the executable path must have a directory
        // part.
        var path = Path.Combine(Path.GetFullPath(Path.GetDirectoryName(executable)!), "Res", Language, name + ".cfg");
        await cacheLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Includes the sibling .pkx stamp as well, so a loose .cfg is also reread when that
            // archive appears, changes or disappears.
            var key = path.ToUpperInvariant() + "|" + Language + "|" + Stamp(path) + "|" + Stamp(Path.ChangeExtension(path, ".pkx"));
            if (cache.TryGetValue(key, out var cached)) return cached;
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                var bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
                // The 32 MiB cap is checked after the whole file is read; a larger file throws and
                // is not cached.
                if (bytes.Length > 32 * 1024 * 1024) throw new InvalidDataException();
                var result = System.Text.Encoding.Unicode.GetString(bytes);
                cache[key] = result;
                return result;
            }
            // With no loose file, each direct subfolder holding both name.cfg and its .pkx is
            // tried as a packed bundle, and the first match returns. A language with no folder has
            // none.
            if (!Directory.Exists(Path.GetDirectoryName(path))) return "";
            // Subfolders are tried in the order the file system returns them.
            foreach (var child in Directory.EnumerateDirectories(Path.GetDirectoryName(path)!, "*", SearchOption.TopDirectoryOnly))
            {
                var packed = Path.Combine(child, name + ".cfg");
                var archive = Path.ChangeExtension(packed, ".pkx");
                if (!File.Exists(packed) || !File.Exists(archive)) continue;
                var packedStamp = Stamp(packed) + "|" + Stamp(archive);
                // Finds the one cached key for this bundle path; SingleOrDefault throws if two
                // keys share that prefix, which the removal below guards against.
                var owner = cache.Keys.SingleOrDefault(k => k.StartsWith(packed.ToUpperInvariant() + "|", StringComparison.OrdinalIgnoreCase));
                // A cached entry is reused only while both the .cfg and .pkx stamps still match.
                if (owner != null && owner.EndsWith("|" + packedStamp, StringComparison.Ordinal))
                    return cache[owner];
                var archiveStamp = Stamp(archive);
                // The archive is unpacked only when it is unseen or its stamp changed. One unpack
                // caches every type 1 .cfg entry under its own folder-and-name key, and drops the
                // entry the old archive gave, so each bundle keeps one key.
                if (!archiveKeys.TryGetValue(packed, out var containerKey) || !containerKey.EndsWith("|" + archiveStamp, StringComparison.Ordinal))
                {
                    // Drops the stale entry so a new key with the current stamps is built below.
                    if (owner != null) { cache.Remove(owner); owner = null; }
                    var bytes = await File.ReadAllBytesAsync(archive).ConfigureAwait(false);
                    var root = new AngelicaArchive(bytes).Root;
                    // Only type 1 entries ending in .cfg are decoded; an entry named name.cfg maps
                    // back to the packed path itself.
                    foreach (var entry in root.Descendants.Where(entry => entry.Type == 1 && entry.Name.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase)))
                    {
                        var alias = Path.Combine(Path.GetDirectoryName(packed)!, entry.Name);
                        // Uses the same key format as bundleKey below, so the wanted entry is
                        // found after unpacking.
                        var entityKey = alias.ToUpperInvariant() + "|" + Language + "|" + packedStamp;
                        cache[entityKey] = System.Text.Encoding.Unicode.GetString(entry.Read());
                    }
                    archiveKeys[packed] = containerKey = packed.ToUpperInvariant() + "|" + archiveStamp;
                }
                // When no entry was cached before, the key is built fresh; when owner is still
                // set, the archive was unchanged, so the old key is reused.
                var bundleKey = owner ?? packed.ToUpperInvariant() + "|" + Language + "|" + packedStamp;
                // An archive without this entry leaves the next folder to try.
                if (cache.TryGetValue(bundleKey, out var bundled)) return bundled;
            }
            // Neither a loose file nor any bundle held the name.
            return "";
        }
        finally { cacheLock.Release(); }
    }

    public static string Read(string name, Encoding encoding, string? selectedLanguage = null)
    {
        // Tries the en-US subfolder first, then the bare name.
        foreach (var candidate in new[] { "en-US/" + name, name })
        {
            try
            {
                // IO and access errors are logged and the next candidate is tried; a blank file
                // also falls through.
                var overridePath = Path.Combine(AppContext.BaseDirectory, "Assets", "Buffs", candidate);
                if (File.Exists(overridePath))
                {
                    var text = File.ReadAllText(overridePath, encoding);
                    if (!string.IsNullOrWhiteSpace(text)) return text;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { JdMainOverlay.LogException("Assistant fallback " + name, ex); }
        }
        // A byte order mark in the resource overrides the given encoding, since detection is
        // enabled.
        using var stream = typeof(JdAssistantCatalogResources).Assembly.GetManifestResourceStream("Lanvevex.AssistantCatalogs." + name);
        if (stream != null)
            using (var reader = new StreamReader(stream, encoding, true))
                return reader.ReadToEnd();
        return "";
    }
}
