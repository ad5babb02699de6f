/*
 * Parses a signed CPW file list into entries, and computes and decodes per-resource payload
 * fingerprints. Parse checks the single RSA signature against a PEM key before reading any record.
 * Fingerprint hashes a little-endian size header followed by either the raw bytes or their zlib
 * form, whichever is smaller. Decode checks that MD5, reads the same header and copies or inflates
 * by file length, with CopyBounded enforcing the size.
 */
using System.Text;
using System.Security.Cryptography;
using System.Buffers.Binary;
using System.IO.Compression;

namespace Lanvevex;

public static class CpwProtocol
{
    public const string Marker="-----BEGIN ELEMENT SIGNATURE-----";
    public static CpwList Parse(byte[] bytes,string publicKey,bool windowsPathOverrides=false)
    {
        // Lists over 64 MiB are rejected first, and the UTF-8 decoder throws on invalid bytes
        // instead of substituting them.
        if(bytes.Length>64*1024*1024)throw new InvalidDataException("CPW list exceeds limit.");
        var text=new UTF8Encoding(false,true).GetString(bytes);
        int marker=text.IndexOf(Marker,StringComparison.Ordinal);
        // Exactly one marker is allowed: the text before it is what is signed, and the text after
        // it must be the Base64 signature.
        if(marker<0||text.IndexOf(Marker,marker+Marker.Length,StringComparison.Ordinal)>=0)throw new InvalidDataException("Missing or duplicate CPW signature.");
        using var key=RSA.Create();key.ImportFromPem(publicKey.AsSpan());
        if(!key.VerifyData(Encoding.UTF8.GetBytes(text[..marker]),Convert.FromBase64String(text[(marker+Marker.Length)..]),HashAlgorithmName.MD5,RSASignaturePadding.Pkcs1))throw new CryptographicException("CPW list signature does not match this game's pinned public key.");
        var lines=text[..marker].Split('\n');var rev=System.Text.RegularExpressions.Regex.Match(lines[0],@"^# (\d+)(?: (\d+)(?: (\d+))?)?\r?$");if(!rev.Success)throw new InvalidDataException("Invalid CPW revision header.");
        // '# 7' gives to=7 and min=null; '# 5 7' gives min=5 and to=7; '# 7 5' is rejected because
        // min must be below to. A third number is matched but not read.
        int from=int.Parse(rev.Groups[1].Value);int? min=rev.Groups[2].Success?from:null;int to=rev.Groups[2].Success?int.Parse(rev.Groups[2].Value):from;if(min is int low&&low>=to)throw new InvalidDataException("Invalid CPW revision range.");
        // current holds the directory of the last absolute record so later bare names land in it;
        // entries are keyed by destination ignoring case.
        string current="";var byDest=new Dictionary<string,CpwEntry>(StringComparer.OrdinalIgnoreCase);
        foreach(var raw in lines.Skip(1))
        {
            var line=raw.TrimEnd('\r');if(line.Length==0)continue;
            var m=System.Text.RegularExpressions.Regex.Match(line,@"^([!+]?)([0-9a-fA-F]{1,32}) ([A-Za-z0-9+=/\-]+)$");
            if(!m.Success)throw new InvalidDataException("Unsupported CPW list record.");
            var path=m.Groups[3].Value;
            // For records '/A/B/c' then 'd', current becomes 'A/B/' and the second path becomes
            // 'A/B/d'.
            if(path.StartsWith('/')){path=path[1..];var slash=path.LastIndexOf('/');current=slash<0?"":path[..(slash+1)];}
            else { if(path.Contains('/'))throw new InvalidDataException("Invalid relative CPW path.");path=current+path; }
            // Segments are Base64 with '-' for '/', and a decoded segment may not contain a
            // separator, so one segment cannot become several path levels.
            var decoded=path.Split('/').Select(s=>{var d=new UTF8Encoding(false,true).GetString(Convert.FromBase64String(s.Replace('-','/')));if(d.Contains('/')||d.Contains('\\'))throw new InvalidDataException("Encoded path separator.");return d;});
            string dest=SafeFiles.Relative(string.Join('/',decoded)).Replace('\\','/');
            // Hashes are left-padded to 32 lowercase hex digits, so 'AB' becomes thirty zeros then
            // 'ab'; a record with no '!' or '+' prefix is stored as '='.
            var e=new CpwEntry(dest,path,m.Groups[2].Value.PadLeft(32,'0').ToLowerInvariant(),m.Groups[1].Length==0?'=':m.Groups[1].Value[0]);
            // With windowsPathOverrides, a later record whose destination differs only in case
            // replaces the earlier one instead of failing.
            if(!byDest.TryAdd(dest,e)){if(!windowsPathOverrides)throw new InvalidDataException("Duplicate CPW destination: "+dest);byDest[dest]=e;}
        }
        return new(to,min,byDest.Values.ToArray());
    }
    public static async Task<string> Hash(string path,CancellationToken ct){using var f=File.OpenRead(path);return Convert.ToHexString(await SHA256.HashDataAsync(f,ct));}
    public static async Task<CpwFingerprint> Fingerprint(Stream input,long size,CancellationToken ct)
    {
        if(size>uint.MaxValue)throw new InvalidDataException("CPW resource too large.");
        // The size header enters both candidate digests, and Decode reads it back as the expanded
        // length.
        var header=new byte[4];BinaryPrimitives.WriteUInt32LittleEndian(header,(uint)size);
        using var raw=IncrementalHash.CreateHash(HashAlgorithmName.MD5);raw.AppendData(header);
        using var sha=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);using var packed=new HashSink();packed.Write(header);
        await using(var packedZ=new ZLibStream(packed,CompressionLevel.Fastest,true)){
            var buf=new byte[128*1024];long total=0;int n;
            while((n=await input.ReadAsync(buf,ct))>0)
            {
                // Exactly size bytes are required: more fails at once, fewer fails after the loop.
                total+=n;if(total>size)throw new InvalidDataException("Resource exceeds declared size.");
                raw.AppendData(buf,0,n);sha.AppendData(buf,0,n);await packedZ.WriteAsync(buf.AsMemory(0,n),ct);
            }
            if(total!=size)throw new InvalidDataException("Truncated resource.");
        }
        // The zlib stream has been disposed by now, so its final block is already counted and
        // hashed in the sink.
        string canon=Convert.ToHexString(sha.GetHashAndReset());
        // Count includes the 4-byte header: size 1000 packing to 604 bytes gives 600<1000 and the
        // packed digest; otherwise the raw header-plus-data digest is used. canon hashes the data
        // alone.
        byte[] digest=packed.Count-4<size?packed.Digest():raw.GetHashAndReset();
        return new(canon,Convert.ToHexString(digest));
    }
    public static async Task Decode(string packed,string output,string md5,CancellationToken ct)
    {
        using var input=File.OpenRead(packed);
        // The whole file must match the MD5 before anything is written; the stream is then rewound
        // to read the header.
        if(!Convert.ToHexString(await MD5.HashDataAsync(input,ct)).Equals(md5,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("CPW payload MD5 mismatch.");
        input.Position=0;var head=new byte[4];await input.ReadExactlyAsync(head,ct);long expected=BinaryPrimitives.ReadUInt32LittleEndian(head);
        if(expected>2147483648)throw new InvalidDataException("CPW resource exceeds 2 GiB limit.");
        SafeFiles.RequireSpace(output,expected);
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        await using var dest=new FileStream(output,FileMode.Create,FileAccess.Write,FileShare.None);
        // A body exactly as long as the header's size was stored raw, matching Fingerprint's
        // choice; any other length is inflated.
        if(input.Length-4==expected) await CopyBounded(input,dest,expected,ct);
        else { await using var z=new ZLibStream(input,CompressionMode.Decompress,true);await CopyBounded(z,dest,expected,ct); }
        dest.Flush(true);
    }
    public static async Task CopyBounded(Stream input,Stream output,long expected,CancellationToken ct)
    {
        var buf=new byte[128*1024];long total=0;int n;
        while((n=await input.ReadAsync(buf,ct))>0){total+=n;if(total>expected)throw new InvalidDataException("Expanded CPW resource exceeds its size.");await output.WriteAsync(buf.AsMemory(0,n),ct);}
        if(total!=expected)throw new InvalidDataException("Truncated CPW resource.");
    }
}
/// <summary>
/// Write-only stream that MD5-hashes and counts each byte written, letting Fingerprint measure
/// compressed output without keeping it; reads and seeks throw.
/// </summary>
sealed class HashSink:Stream
{
    public long Count{get;private set;}
    readonly IncrementalHash hash=IncrementalHash.CreateHash(HashAlgorithmName.MD5);
    public byte[] Digest()=>hash.GetHashAndReset();
    public override void Write(byte[] b,int o,int n){hash.AppendData(b,o,n);Count+=n;}
    public override void Write(ReadOnlySpan<byte> b){hash.AppendData(b);Count+=b.Length;}
    public override bool CanRead=>false;public override bool CanWrite=>true;public override bool CanSeek=>false;
    public override long Length=>Count;public override long Position{get=>Count;set=>throw new NotSupportedException();}
    public override int Read(byte[] b,int o,int n)=>throw new NotSupportedException();
    public override void Flush(){}
    public override long Seek(long o,SeekOrigin s)=>throw new NotSupportedException();
    public override void SetLength(long n)=>throw new NotSupportedException();
    protected override void Dispose(bool d){if(d)hash.Dispose();base.Dispose(d);}
}
