/*
 * Prepares a hash-addressed cached copy of the launcher runtime. Prepare picks the files under the
 * source folder, skipping the updater folder, hashes each one, and names the cache entry from the
 * sorted path and hash list. An existing entry is verified; otherwise the files are copied into a
 * uniquely named staging folder that is then moved into place.
 */
using System.Security.Cryptography;
using System.Text;

namespace Lanvevex.Updates;

public static class AssistantRuntime
{
    static bool Catalog(string path)
    {
        var folders = path.Split('/');
        // Accepts Assets/Buffs/<name> or Assets/Buffs/en-US/<name> for three catalog names,
        // matched case-sensitively; for example, Assets/Buffs/fr/item_desc.txt fails.
        bool embedded = folders.Length is 3 or 4 && folders[0] is "Assets" && folders[1] is "Buffs" && (folders.Length is 3 || folders[2] is "en-US");
        return embedded && folders[^1] is "buff_str.txt" or "item_desc.txt" or "essentialbuff.txt";
    }
    /// <summary>
    /// Catalog paths skip Release.Under and are combined directly, then link-checked.
    /// </summary>
    static string Under(string root, string relative) { if (!Catalog(relative)) return Release.Under(root, relative); string path = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)); Release.CheckLinks(path); return path; }

    /// <summary>Copies the verified runtime files into a cache entry named by their hashes; returns the cached launcher path.</summary>
    public static string Prepare(string source, string cacheRoot)
    {
        source = Path.GetFullPath(source);
        Release.CheckLinks(source); Release.CheckLinks(cacheRoot);
        // Ordinal sorting makes the list, and so the cache name, independent of enumeration order.
        string[] files = Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories).Select(p => Path.GetRelativePath(source, p).Replace('\\', '/')).Where(p => !p.StartsWith("updater/", StringComparison.OrdinalIgnoreCase) && (Release.Allowed(p) || Catalog(p))).Order(StringComparer.Ordinal).ToArray();
        if (!files.Contains("LANVEVEX Launcher.exe") || !files.Contains("LANVEVEX Launcher.dll")) throw new IOException("Assistant runtime is incomplete.");
        var hashes = files.ToDictionary(p => p, p => Release.Hash(Under(source, p)));
        // Changing any file's name or content gives a different cache folder.
        string identity = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', files.Select(p => p + ':' + hashes[p])))));
        string cache = Path.Combine(cacheRoot, identity);
        Release.CheckLinks(cache);
        if (Directory.Exists(cache))
        {
            // Only listed files are checked, and a mismatch throws instead of rebuilding.
            foreach (var file in files) if (!File.Exists(Under(cache, file)) || Release.Hash(Under(cache, file)) != hashes[file]) throw new IOException("Assistant runtime cache failed verification.");
            return Path.Combine(cache, "LANVEVEX Launcher.exe");
        }
        Directory.CreateDirectory(cacheRoot); string staging = Path.Combine(cacheRoot, "preparing-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(staging);
        try
        {
            foreach (var file in files)
            {
                // Re-hashing the copy catches a source file that changed after it was hashed.
                string destination = Under(staging, file); Directory.CreateDirectory(Path.GetDirectoryName(destination)!); File.Copy(Under(source, file), destination); if (Release.Hash(destination) != hashes[file]) throw new IOException("Assistant runtime changed while copying.");
            }
            try { Directory.Move(staging, cache); }
            catch (IOException) when (Directory.Exists(cache)) { foreach (var file in files) if (Release.Hash(Under(cache, file)) != hashes[file]) throw new IOException("Assistant runtime cache failed verification."); }
        }
        // A staging folder left by a failed copy or a lost move is removed.
        finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
        return Path.Combine(cache, "LANVEVEX Launcher.exe");
    }
}
