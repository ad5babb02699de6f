using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Lanvevex.Tests.Support;

/// <summary>
/// A CPW patch server on 127.0.0.1 with its own signing key, publishing the "element" channel:
/// info/pid, element/version, signed lists with base64 path segments and packed payloads.
/// </summary>
public sealed class CpwFeed : IDisposable
{
    public const string Pid = "test-pid";
    public readonly RSA Key = RSA.Create(1024);
    public readonly Dictionary<string, byte[]> Files = new() { ["info/pid"] = Encoding.UTF8.GetBytes(Pid + "\n") };
    public readonly List<string> Requests = [];
    /// <summary>Called after each served file, e.g. to start a new publication mid-run.</summary>
    public Action<string>? Served;
    public string Url { get; }
    readonly HttpListener listener = new();

    public CpwFeed()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                string path = Uri.UnescapeDataString(context.Request.RawUrl!.TrimStart('/'));
                lock (Requests) Requests.Add(path);
                if (Files.TryGetValue(path, out byte[]? body))
                {
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body);
                }
                else context.Response.StatusCode = 404;
                context.Response.Close();
                Served?.Invoke(path);
            }
        });
    }

    public CpwGame Game => new("jd-reborn", Key.ExportSubjectPublicKeyInfoPem(), Pid, [new("element", "element", "element")], []);

    /// <summary>Publishes a full list (from null) or the incremental list v-from.inc; paths are relative to element/.</summary>
    public void Publish(int revision, int? from, params (string Path, string Text)[] files)
    {
        var list = new StringBuilder(from is null ? $"# {revision}\n" : $"# {from} {revision}\n");
        foreach (var (path, text) in files)
        {
            byte[] data = Encoding.UTF8.GetBytes(text), packed = Pack(data);
            string encoded = string.Join('/', path.Split('/').Select(s => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).Replace('/', '-')));
            list.Append(Convert.ToHexString(MD5.HashData(packed)).ToLowerInvariant()).Append(" /").Append(encoded).Append('\n');
            Files["element/" + encoded] = packed;
        }
        string body = list.ToString();
        Files[from is null ? "element/files.md5" : $"element/v-{from}.inc"] = Encoding.UTF8.GetBytes(body + CpwProtocol.Marker + "\n"
            + Convert.ToBase64String(Key.SignData(Encoding.UTF8.GetBytes(body), HashAlgorithmName.MD5, RSASignaturePadding.Pkcs1)));
        Files["element/version"] = Encoding.UTF8.GetBytes(revision + "\n");
    }

    /// <summary>LE32 size, then the zlib stream when it is smaller than the data, else the data.</summary>
    static byte[] Pack(byte[] data)
    {
        var zlib = new MemoryStream();
        using (var z = new ZLibStream(zlib, CompressionLevel.Fastest, true)) z.Write(data);
        byte[] body = zlib.Length < data.Length ? zlib.ToArray() : data, packed = new byte[4 + body.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(packed, (uint)data.Length);
        body.CopyTo(packed, 4);
        return packed;
    }

    /// <summary>Every published file under its server path, as a manual patch file.</summary>
    public void Zip(string path)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, body) in Files)
            using (Stream entry = zip.CreateEntry(name).Open()) entry.Write(body);
    }

    public void Dispose() { listener.Close(); Key.Dispose(); }
}
