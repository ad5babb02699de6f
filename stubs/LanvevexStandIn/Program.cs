// Local stand-in (stubs/, not part of the product) for the outside servers the launcher calls and
// that cannot be had here: the LANVEVEX account API (device sign-in, sessions, one test branch,
// launch telemetry), the game's CPW patch feed (live, and the test branch under /ptr/, each signed
// with its own generated key), and the download, news and launcher-update hosts (static files).
// Accounts and sessions live in memory; keys, certificate, payloads, the lists served and the files
// to put beside the launcher exe are written under Data. Settings: appsettings.json or --Name value;
// README.md.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Lanvevex.Updates;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var cfg = builder.Configuration;
int port = cfg.GetValue("Port", 5443), httpPort = cfg.GetValue("HttpPort", 0), revision = cfg.GetValue("Revision", 1);
string pid = cfg["Pid"] ?? "standin", branchPid = pid + "-ptr", branchGame = cfg["BranchGame"] ?? "jd-reborn";
var approveAfter = TimeSpan.FromSeconds(cfg.GetValue("ApproveAfterSeconds", 10));
string data = Path.GetFullPath(cfg["Data"] ?? Path.Combine(Path.GetTempPath(), "lanvevex-standin"));
string web = Path.Combine(data, "web"), beside = Path.Combine(data, "beside-exe"), payloads = Path.Combine(data, "payloads");
foreach (var folder in new[] { web, beside, payloads }) Directory.CreateDirectory(folder);
// Port 443 drops out of the URL, as it does for the fixed https://*.example addresses.
string origin = new UriBuilder("https", "127.0.0.1", port).Uri.AbsoluteUri;

// A configured PFX, else one self-signed certificate kept in Data so it is trusted once.
X509Certificate2 cert;
if (cfg["Certificate:Path"] is { } pfx) cert = X509CertificateLoader.LoadPkcs12FromFile(pfx, cfg["Certificate:Password"]);
else
{
    var file = Path.Combine(data, "standin.pfx");
    if (!File.Exists(file))
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=LANVEVEX stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        foreach (var host in new[] { "localhost", "launcher-host.example", "downloads.example", "download.example", "game-news.example", "legacy.game-news.example", "news.example" })
            names.AddDnsName(host);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
        File.WriteAllBytes(file, created.Export(X509ContentType.Pfx));
    }
    cert = X509CertificateLoader.LoadPkcs12FromFile(file, null);
    File.WriteAllText(Path.Combine(data, "standin.crt"), cert.ExportCertificatePem());
}
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, port, l => l.UseHttps(cert));
    if (httpPort > 0) k.Listen(IPAddress.Loopback, httpPort);
});
// Names go out as written: camelCase/snake_case for the API replies, PascalCase for branches.
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();

// Keys are kept in Data, so the PEMs put beside the launcher stay valid across restarts.
RSA Key(string name)
{
    var file = Path.Combine(data, name + ".key.pem");
    var rsa = RSA.Create(2048);
    if (File.Exists(file)) rsa.ImportFromPem(File.ReadAllText(file));
    else File.WriteAllText(file, rsa.ExportPkcs8PrivateKeyPem());
    return rsa;
}
RSA liveKey = Key("cpw-live"), branchKey = Key("cpw-branch"), releaseKey = Key("release");

// CPW feed: one full list for channel "element", paths relative to the Client folder (the
// channel's Destination), each segment base64 of its UTF-8 name with '/' as '-'. A payload is
// LE32 size + zlib (Fastest) when that is smaller, else LE32 size + the raw bytes, and the list
// carries its MD5; it is served at <PayloadRoot "element">/<encoded path>.
var blobs = new Dictionary<string, string>();
var list = new StringBuilder($"# {revision}\n");
if (cfg["Client"] is { } clientSetting)
{
    var client = Path.GetFullPath(clientSetting);
    foreach (var file in Directory.EnumerateFiles(client, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
    {
        var segments = Path.GetRelativePath(client, file).Split(Path.DirectorySeparatorChar);
        if (segments.Any(s => s.StartsWith(".lanvevex", StringComparison.OrdinalIgnoreCase))) continue;
        var encoded = string.Join('/', segments.Select(s => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).Replace('/', '-')));
        var packed = Path.Combine(payloads, "packing");
        Pack(file, packed);
        string md5;
        using (var stream = File.OpenRead(packed)) md5 = Convert.ToHexStringLower(MD5.HashData(stream));
        File.Move(packed, blobs[encoded] = Path.Combine(payloads, md5), true);
        list.Append($"{md5} /{encoded}\n");
    }
}
// Each feed keeps the full list of every revision it served in Data/lists/<live|ptr>/<revision>.md5;
// for each earlier revision M it serves element/v-M.inc: "# M <revision>" and the entries changed
// or added since M (the list format has no removals), whose payloads are this revision's.
var incremental = new List<string>();
void Feed(string prefix, string feedPid, RSA key)
{
    byte[] Signed(string text) => Encoding.UTF8.GetBytes(text + "-----BEGIN ELEMENT SIGNATURE-----\n"
        + Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.MD5, RSASignaturePadding.Pkcs1)) + "\n");
    var text = list.ToString();
    var files = Signed(text);
    var kept = Directory.CreateDirectory(Path.Combine(data, "lists", prefix == "/" ? "live" : prefix.Trim('/'))).FullName;
    File.WriteAllBytes(Path.Combine(kept, revision + ".md5"), files);
    foreach (var earlier in Directory.EnumerateFiles(kept, "*.md5"))
    {
        if (!int.TryParse(Path.GetFileNameWithoutExtension(earlier), out int from) || from >= revision) continue;
        var old = File.ReadAllLines(earlier).Skip(1).TakeWhile(l => !l.StartsWith("-----BEGIN ELEMENT SIGNATURE-----")).ToHashSet();
        var inc = Signed($"# {from} {revision}\n" + string.Concat(text.Split('\n').Skip(1).Where(l => l.Length > 0 && !old.Contains(l)).Select(l => l + "\n")));
        app.MapGet(prefix + $"element/v-{from}.inc", () => Results.Bytes(inc, "text/plain"));
        incremental.Add(prefix + $"element/v-{from}.inc");
    }
    app.MapGet(prefix + "info/pid", () => Results.Bytes(Encoding.UTF8.GetBytes(feedPid), "text/plain"));
    app.MapGet(prefix + "element/version", () => Results.Bytes(Encoding.UTF8.GetBytes(revision.ToString()), "text/plain"));
    app.MapGet(prefix + "element/files.md5", () => Results.Bytes(files, "text/plain"));
    app.MapGet(prefix + "element/{**path}", (string path) =>
        blobs.TryGetValue(path, out var blob) ? Results.File(blob, "application/octet-stream") : Results.NotFound());
}
Feed("/", pid, liveKey);
Feed("/ptr/", branchPid, branchKey);

// Account API: POST <apiUrl>?action=<name>, JSON in and out, errors {"error","request_id"}.
var devices = new ConcurrentDictionary<string, Device>();
var sessions = new ConcurrentDictionary<string, Session>();
var branch = new
{
    Game = branchGame, Id = "ptr", Name = "PTR (stand-in)", Url = origin + "ptr/", Pid = branchPid,
    PublicKeyPem = branchKey.ExportSubjectPublicKeyInfoPem(), Arguments = new[] { "game:cpw", "console:1", "server:ptr" }
};
app.MapPost("/launcher-api.php", async (HttpContext http, string action) =>
{
    var body = await http.Request.ReadFromJsonAsync<JsonElement>();
    IResult Error(int status, string message) => Results.Json(new { error = message, request_id = http.TraceIdentifier }, statusCode: status);
    if (action == "start")
    {
        var device = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        var code = string.Concat(Enumerable.Range(0, 4).Select(_ => (char)('A' + RandomNumberGenerator.GetInt32(26)))) + "-" + RandomNumberGenerator.GetInt32(10000).ToString("D4");
        devices[device] = new Device(code) { Name = "Tester", Approve = DateTime.UtcNow + approveAfter };
        return Results.Json(new { device, code, url = $"https://{http.Request.Host}/device?code={code}" });
    }
    if (action == "poll")
    {
        if (!body.TryGetProperty("device", out var id) || !devices.TryGetValue(id.GetString() ?? "", out var device)) return Error(400, "Unknown or expired device code.");
        if (DateTime.UtcNow < device.Approve) return Results.Json(new { status = "pending" });
        devices.TryRemove(id.GetString()!, out _);
        var user = new Session("standin-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(device.Name)))[..12], device.Name, Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)));
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        sessions[token] = user;
        return Results.Json(new { status = "approved", user = new { id = user.Id, name = user.Name }, token, lanvevex_token = user.GameToken });
    }
    var bearer = http.Request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") ? header[7..] : "";
    if (!sessions.TryGetValue(bearer, out var session)) return Error(401, "Session unknown or revoked.");
    switch (action)
    {
        case "me": return Results.Json(new { user = new { id = session.Id, name = session.Name } });
        case "revoke": sessions.TryRemove(bearer, out _); return Results.Json(new { });
        case "branches": return Results.Json(new { branches = new[] { branch } });
        case "branch_authorize":
            return body.TryGetProperty("game", out var g) && g.GetString() == branch.Game && body.TryGetProperty("branch", out var b) && b.GetString() == branch.Id
                ? Results.Json(new { }) : Error(403, "This account may not use that branch.");
        case "launch_event": Console.WriteLine($"launch_event {session.Name}: {body}"); return Results.Json(new { });
        default: return Error(400, "Unknown action.");
    }
});
// The sign-in page the launcher opens: the code is approved ApproveAfterSeconds after start as
// "Tester", or at once as another account with &name=<account name>.
app.MapGet("/device", (string? code, string? name) =>
{
    var device = devices.Values.FirstOrDefault(d => d.Code == code);
    if (device is null) return Results.Content("<p>Unknown or already used code.</p>", "text/html");
    if (!string.IsNullOrWhiteSpace(name)) (device.Name, device.Approve) = (name, DateTime.UtcNow);
    return Results.Content($"<p>Code {WebUtility.HtmlEncode(code)} is approved as {WebUtility.HtmlEncode(device.Name)} at {device.Approve:HH:mm:ss} UTC. To link another account, open this address with &amp;name=OtherName before then.</p>", "text/html");
});

// Static files: the Static folder first, then what is generated here (news page, signed release).
var news = $"<html><body><b class=\"news_titty\">Local stand-in running</b> <span>{DateTime.Now:yyyy-MM-dd}</span>" +
    $"<p>Served by stubs/LanvevexStandIn. CPW feed revision {revision}, PID {pid}.</p>" +
    $"<b class=\"news_titty\">Test branch PTR</b> <span>{DateTime.Now:yyyy-MM-dd}</span><p>Feed {origin}ptr/ with its own key and PID {branchPid}.</p></body></html>";
foreach (var page in new[] { "launcher.php", "index.html" }) File.WriteAllText(Path.Combine(web, page), news);
if (cfg["Release"] is { } releaseSetting)
{
    // A signed release of a launcher build folder: the files Release.Allowed admits, packed in a
    // zip at the manifest's Url, at the assembly version of its "LANVEVEX Launcher.dll".
    var folder = Path.GetFullPath(releaseSetting);
    var paths = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
        .Select(f => Path.GetRelativePath(folder, f).Replace('\\', '/')).Where(Release.Allowed).Order(StringComparer.Ordinal).ToArray();
    var version = AssemblyName.GetAssemblyName(Path.Combine(folder, "LANVEVEX Launcher.dll")).Version!.ToString();
    var package = Path.Combine(web, "launcher", "LANVEVEX-Launcher-" + version + ".zip");
    Directory.CreateDirectory(Path.GetDirectoryName(package)!);
    File.Delete(package);
    using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
        foreach (var path in paths) zip.CreateEntryFromFile(Path.Combine(folder, path), path);
    var manifest = new ReleaseManifest("LANVEVEX Launcher", "stable", version, origin + "launcher/" + Path.GetFileName(package),
        new FileInfo(package).Length, Release.Hash(package),
        [.. paths.Select(p => new ReleaseFile(p, new FileInfo(Path.Combine(folder, p)).Length, Release.Hash(Path.Combine(folder, p))))]);
    var payload = JsonSerializer.Serialize(manifest);
    var signature = Convert.ToBase64String(releaseKey.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    File.WriteAllText(Path.Combine(web, "launcher", "release.json"), JsonSerializer.Serialize(new SignedRelease(payload, signature)));
}
IFileProvider provider = new PhysicalFileProvider(web);
if (cfg["Static"] is { } staticSetting) provider = new CompositeFileProvider(new PhysicalFileProvider(Path.GetFullPath(staticSetting)), provider);
var types = new FileExtensionContentTypeProvider();
types.Mappings[".php"] = "text/html";
app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = provider });
app.UseStaticFiles(new StaticFileOptions { FileProvider = provider, ContentTypeProvider = types, ServeUnknownFileTypes = true });

// The three files to copy beside "LANVEVEX Launcher.exe".
var indented = new JsonSerializerOptions { WriteIndented = true };
File.WriteAllText(Path.Combine(beside, "launcher-settings.json"), JsonSerializer.Serialize(new { apiUrl = origin + "launcher-api.php" }, indented));
var livePem = liveKey.ExportSubjectPublicKeyInfoPem();
File.WriteAllText(Path.Combine(beside, "games.cpw.json"), JsonSerializer.Serialize(new[] { "jd-reborn", "jd-classic" }.Select(id => new
{
    Id = id, PublicKeyPem = livePem, Pid = pid, Channels = new[] { new { Name = "element", Destination = "element", PayloadRoot = "element" } },
    Mounts = Array.Empty<object>(), ArchiveEncoding = 936, VersionChannel = "element", WindowsPathOverrides = false
}), indented));
File.WriteAllText(Path.Combine(beside, "launcher-update.json"), JsonSerializer.Serialize(
    new UpdateConfiguration(origin + "launcher/release.json", releaseKey.ExportSubjectPublicKeyInfoPem()), indented));

Console.WriteLine($"""
    LANVEVEX stand-in on {origin}{(httpPort > 0 ? $" and http://127.0.0.1:{httpPort}/" : "")} (data: {data})
    Certificate {cert.Thumbprint}{(cfg["Certificate:Path"] is null ? $", PEM {Path.Combine(data, "standin.crt")}" : "")}
    Account API {origin}launcher-api.php; test branch {branchGame}/ptr at {origin}ptr/ (PID {branchPid})
    CPW feed {origin} revision {revision}, {blobs.Count} files; incremental lists: {(incremental.Count > 0 ? string.Join(", ", incremental.Order(StringComparer.Ordinal)) : "none")}
    games.cpw.json Pid "{pid}", PublicKeyPem:
    {livePem}
    Copy beside the launcher exe: {beside}
    """);
app.Run();

static void Pack(string source, string target)
{
    long size = new FileInfo(source).Length;
    var head = new byte[4];
    BinaryPrimitives.WriteUInt32LittleEndian(head, (uint)size);
    using (var output = File.Create(target))
    {
        output.Write(head);
        using var zlib = new ZLibStream(output, CompressionLevel.Fastest, true);
        using var input = File.OpenRead(source);
        input.CopyTo(zlib, 128 * 1024);
    }
    if (new FileInfo(target).Length - 4 < size) return;
    using var raw = File.Create(target);
    raw.Write(head);
    using var again = File.OpenRead(source);
    again.CopyTo(raw);
}

sealed class Device(string code)
{
    public string Code { get; } = code;
    public string Name { get; set; } = "";
    public DateTime Approve { get; set; }
}
sealed record Session(string Id, string Name, string GameToken);
