/*
 * Refuses play unless the last recorded verify-and-repair still matches both the local files and
 * the patch server. Any mismatch throws IOException with Required, or with Unavailable when there
 * is no server or it reports a different pid. The checks run in a fixed order. First come the
 * local markers: the library folder, no pending journal, an exclusive lock, then verified.json and
 * last-report.json. Next the recorded revision and files are checked, and only then the network:
 * each channel's manifest is fetched again, and its revision and list hash are compared with what
 * was recorded.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lanvevex;
public static class ClientReadiness
{
    public const string Required="Client is not confirmed up to date. Run Verify & repair client before playing.";
    public const string Unavailable="Cannot confirm the latest client version. Play is unavailable until the patch server can be checked.";
    public static async Task RequireCurrent(GameProfile game,CpwGame config,string root,string url,CancellationToken ct,HttpMessageHandler? handler=null)
    {
        if(string.IsNullOrWhiteSpace(url))throw new IOException(Unavailable);
        // A journal.json means a patch was interrupted, so the client counts as unconfirmed.
        var lib=SafeFiles.Under(root,".lanvevex-cpw");if(!Directory.Exists(lib)||File.Exists(Path.Combine(lib,"journal.json")))throw new IOException(Required);
        // The lock file is held with FileShare.None for the whole check. If another process holds
        // it, opening throws instead of reading state while that process is changing it.
        using var lease=new FileStream(Path.Combine(lib,"lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        CpwVerified? verified;CpwReport? report;
        try{verified=JsonSerializer.Deserialize<CpwVerified>(File.ReadAllText(Path.Combine(lib,"verified.json")));report=JsonSerializer.Deserialize<CpwReport>(File.ReadAllText(Path.Combine(lib,"last-report.json")));}catch(Exception ex) when(ex is IOException or JsonException){throw new IOException(Required,ex);}
        // The key hash ties the recorded verification to this exact public key. A verification
        // made against a different key, server or game is rejected.
        string keyHash=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(config.PublicKeyPem)));
        // Every file in the report must have status OK or Covered, and the report must say it
        // completed.
        if(verified==null||verified.Game!=game.Id||verified.Server!=url||verified.KeyHash!=keyHash||report==null||report.Game!=game.Id||!report.Completed||report.Files==null||report.Files.Any(f=>f.Status is not("OK" or "Covered")))throw new IOException(Required);
        // Only the first space-separated token of the local version string is parsed. For example,
        // "1234 abc" gives 1234, which must equal the recorded revision for VersionChannel.
        if(verified.Revisions==null||verified.ListHashes==null||!verified.Revisions.TryGetValue(config.VersionChannel,out var expectedRevision)||!int.TryParse(GameCatalog.Version(game,root).Split(' ')[0],out var localRevision)||localRevision!=expectedRevision)throw new IOException(Required);
        // Report paths may carry a "::" suffix, and only the part before it is checked. The
        // resource directory's package names are added, and the combined list is deduplicated
        // case-insensitively before each file is checked for existence.
        foreach(var name in report.Files.Select(f=>f.Path.Split("::",2)[0]).Concat(PckInventory.For(game.Id).Names.Select(n=>GameCatalog.ResourceDirectory(game,root)+"/"+n)).Distinct(StringComparer.OrdinalIgnoreCase))if(!File.Exists(SafeFiles.Under(root,name)))throw new IOException(Required);
        // A manifest path is either channel/files.md5 or channel/v-N.inc. An .inc path also
        // requires the server's current version to equal the recorded revision. A files.md5
        // manifest must have no From, and an .inc manifest must have one. The finally block
        // deletes the downloaded files and the temporary folder.
        var temp=Path.Combine(Path.GetTempPath(),"lanvevex-ready-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(temp);try{using var transport=new CpwTransport(url,handler);var reference=Path.Combine(temp,"reference");await transport.Get("info/pid",reference,1024,ct);if((await File.ReadAllTextAsync(reference,ct)).Trim()!=config.Pid)throw new IOException(Unavailable);foreach(var channel in config.Channels){var manifestPath=verified.ManifestPaths?.GetValueOrDefault(channel.Name)??channel.Name+"/files.md5";if(manifestPath!=channel.Name+"/files.md5"){if(!Regex.IsMatch(manifestPath,"^"+Regex.Escape(channel.Name)+"/v-[1-9][0-9]*\\.inc$"))throw new IOException(Required);await transport.Get(channel.Name+"/version",reference,128,ct);if(!int.TryParse((await File.ReadAllTextAsync(reference,ct)).Trim(),out var current)||current!=verified.Revisions.GetValueOrDefault(channel.Name,-1))throw new IOException(Required);}await transport.Get(manifestPath,reference,64*1024*1024,ct);var manifest=CpwProtocol.Parse(await File.ReadAllBytesAsync(reference,ct),config.PublicKeyPem,config.WindowsPathOverrides);var partial=manifestPath.EndsWith("/files.md5")?manifest.From!=null:manifest.From==null;if(partial||!verified.Revisions.TryGetValue(channel.Name,out var revision)||revision!=manifest.Revision||!verified.ListHashes.TryGetValue(channel.Name,out var hash)||hash!=await CpwProtocol.Hash(reference,ct))throw new IOException(Required);}}finally{foreach(var path in Directory.EnumerateFiles(temp))File.Delete(path);Directory.Delete(temp);}
    }
}
