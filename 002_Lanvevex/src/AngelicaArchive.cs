/*
 * Opens a PCK archive, either as a file that SplitPck may spread across continuation files or as
 * an in-memory bundle, and validates its header, footer and encoded index. Each index record is
 * decoded into a PckEntry keyed by its path. Per-entry readers export, hash or fingerprint the
 * data, and Rebuild writes a new archive: it copies or compacts the old data, appends
 * replacements, then writes a fresh index and footer. Every reader and Rebuild reposition the one
 * shared stream, so calls on the same instance must not overlap. Layout details such as field
 * widths, record sizes, keys and guards all follow from the game string.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Lanvevex;

public sealed class AngelicaArchive : IDisposable
{
    /// <summary>
    /// Keys are the normalized forward-slash paths compared case-insensitively, so two records
    /// whose names differ only in case count as duplicates in the constructor.
    /// </summary>
    public Dictionary<string, PckEntry> Entries { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The single open archive stream; each reader sets its Position before reading rather than
    /// keeping one of its own.
    /// </summary>
    private readonly Stream stream;
    private readonly string game;
    /// <summary>
    /// key decodes each record's first length copy and the 32-bit index offset; check decodes the
    /// second length copy. Both are picked by whether the game starts with "jd-".
    /// </summary>
    private readonly uint key, check;
    /// <summary>
    /// Kept as read so that Rebuild and CreateEmpty can reuse it as a template, patching only the
    /// index offset and the record count.
    /// </summary>
    private readonly byte[] footer;
    /// <summary>
    /// Decoded start of the index; the data area runs from byte 12 up to here.
    /// </summary>
    private readonly long index;
    /// <summary>
    /// Position of the data offset inside a decoded record, 264 for jd-reborn and 260 otherwise;
    /// the 32-bit size and stored size follow it.
    /// </summary>
    private readonly int offsetField;
    /// <summary>
    /// Set for jd-reborn and swordsman-reborn, where the header length and record offsets are
    /// 64-bit rather than 32-bit.
    /// </summary>
    private readonly bool wide;
    private readonly Encoding encoding;

    /// <summary>
    /// Reads are bounded to Stored bytes; equal Stored and Size mark raw data, otherwise the bytes
    /// are zlib-inflated, and in both cases Size is the expected output length.
    /// </summary>
    public async Task Export(PckEntry entry, Stream output, CancellationToken ct)
    {
        stream.Position=entry.Offset;
        await using var limited=new LimitedRead(stream,entry.Stored);
        if (entry.Stored==entry.Size)
        { await CpwProtocol.CopyBounded(limited,output,entry.Size,ct); return; }
        await using var z=new ZLibStream(limited,CompressionMode.Decompress,true);
        await CpwProtocol.CopyBounded(z,output,entry.Size,ct);
    }
    /// <summary>
    /// Boundary handed to SplitPck; Rebuild also caps older 32-bit layouts at twice this value.
    /// </summary>
    public static long Boundary(string game)=>game=="swordsman-reborn"?0xFFFFFF00L:0x7FFFFF00L;
    public AngelicaArchive(string path, string game, int nameEncoding = 936, bool allowConcurrentWriter = false, bool allowDuplicateVersions = false)
        : this(() => new SplitPck(path, FileMode.Open, Boundary(game),allowConcurrentWriter), path, game, nameEncoding, allowDuplicateVersions) { }
    /// <summary>
    /// A client bundle (.pkx beside its .cfg) held in memory, in the jd-reborn layout of the client
    /// that ships it.
    /// </summary>
    public AngelicaArchive(byte[] content) : this(() => new MemoryStream(content, false), "bundle", "jd-reborn", 936, false) { }
    /// <summary>
    /// The stream comes from a factory, so it is opened only after the layout fields are set and
    /// can be disposed here if validation throws.
    /// </summary>
    AngelicaArchive(Func<Stream> open, string path, string game, int nameEncoding, bool allowDuplicateVersions)
    {
        this.game=game; wide=game is "jd-reborn" or "swordsman-reborn"; offsetField=game=="jd-reborn"?264:260;
        key=(uint)(game.StartsWith("jd-")?0xA8937462:0x62A4F9E1);
        check=(uint)(game.StartsWith("jd-")?0xF1A43653:0x3520C3D5);
        // Registration lets GetEncoding return code pages not built into .NET; the exception
        // fallbacks make an undecodable name throw instead of being silently substituted.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        encoding = Encoding.GetEncoding(nameEncoding, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        stream = open();
        try {
            // Header layout: magic at 0 and declared length at 4, plus a second magic at 8 for
            // 32-bit layouts only.
            var head=new byte[12]; stream.ReadExactly(head); if(U32(head,0)!=(game=="swordsman-reborn"?0x5EDB34F0UL:0x4DCA23EFUL) || (!wide && U32(head,8)!=0x56A089B7UL)) throw new InvalidDataException("Unsupported PCK header.");
            // The declared length must equal the whole stream, which for a split archive includes
            // its continuation.
            var declared=wide?checked((long)U64(head,4)):U32(head,4); if (declared!=stream.Length) throw new InvalidDataException($"PCK/PKX length does not match its header: {Path.GetFileName(path)}; header={declared} bytes, actual={stream.Length} bytes. Continuation may be missing or stale.");
            var size=game=="jd-reborn"?288:280; footer=new byte[size];
            // The footer is the last 288 bytes for jd-reborn and the last 280 for the other games.
            stream.Position=stream.Length-size; stream.ReadExactly(footer);
            // The guard sits at byte 0 and the version at the last 4 bytes, and the version
            // differs between 64-bit and 32-bit layouts.
            if(U32(footer,0)!=(game.StartsWith("jd-")?0xFDFDFEEEUL:0x7B2A7820UL) || U32(footer,size-4)!=(wide?0x20003UL:0x20002UL)) throw new InvalidDataException("Unsupported PCK guards/version: "+path);
            foreach(var b in new[]{footer}) if(U32(b,b.Length-(game=="jd-reborn"?16:12))!=(game.StartsWith("jd-")?0xF00DBEEFUL:0xA75DC142UL)) throw new InvalidDataException("Corrupted PCK footer guard.");
            // The index offset is XOR-masked: 64 bits at footer byte 4 for swordsman-reborn, 64
            // bits at byte 8 for jd-reborn, otherwise 32 bits at byte 8 masked with key.
            index=game=="swordsman-reborn"?checked((long)(U64(footer,4)^0x49AB7F1D33C3EDDBUL)):wide?checked((long)(U64(footer,8)^0xFFFFFFFFA8937462UL)):(long)(U32(footer,8)^key);
            // The record count sits 8 bytes before the footer's end, and the index must start
            // after the header and no later than the footer.
            var count=U32(footer,size-8); if(count>2_000_000 || index<12 || index>stream.Length-size) throw new InvalidDataException("Invalid PCK index bounds."); stream.Position=index; var rec=new byte[8];
            for(long i=0;i<count;i++) {
                // Each record has an 8-byte guard whose two halves must decode to the same length,
                // from 1 to 288, ending before the footer. For example, if both decode to 120, 120
                // record bytes follow.
                stream.ReadExactly(rec); var z=U32(rec,0)^key; if((U32(rec,4)^check)!=z || z>288 || z==0 || stream.Position+z>stream.Length-size) throw new InvalidDataException("Invalid PCK index record."); var raw=new byte[z]; stream.ReadExactly(raw);
                byte[] data;
                // Records of 272 bytes or more are taken as raw; shorter ones are zlib data.
                if(z>=272) data=raw;
                else {
                    using var inflater=new ZLibStream(new MemoryStream(raw),CompressionMode.Decompress); using var plain=new MemoryStream();
                    // Requesting 289 bytes detects any inflation beyond the 288-byte maximum
                    // without reading unbounded output.
                    var buf=new byte[289]; var got=inflater.ReadAtLeast(buf,289,false); if(got>288) throw new InvalidDataException("Oversized PCK record.");
                    plain.Write(buf,0,got); data=plain.ToArray();
                }
                // Each game accepts exactly two decoded record lengths.
                bool v=game=="jd-reborn"?new[]{284,288}.Contains(data.Length):game=="swordsman-reborn"?new[]{276,280}.Contains(data.Length):new[]{272,276}.Contains(data.Length); if(!v) throw new InvalidDataException("Unsupported PCK entry layout.");
                // The name ends at the first NUL within the first 260 bytes. A NUL at byte 0 or no
                // NUL at all gives n below 1 and is rejected.
                int n=Array.IndexOf(data,(byte)0,0,260); if(n<1) throw new InvalidDataException("Invalid PCK filename."); string name=SafeFiles.Relative(encoding.GetString(data,0,n)).Replace('\\','/'); long offsetRaw=wide?checked((long)U64(data,offsetField)):U32(data,offsetField);
                int r=offsetField+(wide?8:4); long offset=offsetRaw; uint size2=U32(data,r),stored=U32(data,r+4);
                // Data must start after the header and its stored bytes must fit inside the
                // stream.
                if(offset<12 || offset>stream.Length || stored>stream.Length-offset) throw new InvalidDataException($"PCK resource leaves archive bounds: {path}, {name} ({offset}, {size2}, {stored}; archive {stream.Length}).");
                // TryAdd keeps the first record of a name. A repeated name is tolerated only for
                // version.sw when allowDuplicateVersions is set; any other repeat throws.
                if(!Entries.TryAdd(name,new(name,data,offset,size2,stored)) && !(allowDuplicateVersions && (name.Equals("version.sw",StringComparison.OrdinalIgnoreCase) || name.EndsWith("/version.sw",StringComparison.OrdinalIgnoreCase)))) throw new InvalidDataException("Duplicate PCK resource: "+name);
            }
            // The records must fill the space from the index to the footer exactly, with no gap
            // left over.
            if(stream.Position!=stream.Length-size) throw new InvalidDataException("PCK index does not end at footer.");
        } catch { stream.Dispose(); throw; }
    }
    static uint U32(byte[] b,int p)=>BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(p)); static ulong U64(byte[] b,int p)=>BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(p));
    /// <summary>
    /// Only entries up to 4096 bytes are read, and the whole result is buffered in memory.
    /// </summary>
    public async Task<byte[]> ReadSmall(PckEntry entry, CancellationToken ct)
    {
        if (entry.Size > 4096) throw new InvalidDataException("Oversized version marker.");
        stream.Position = entry.Offset;
        await using var input=new LimitedRead(stream,entry.Stored);
        using var output = new MemoryStream();
        if (entry.Stored == entry.Size) await CpwProtocol.CopyBounded(input,output,entry.Size,ct);
        else { using var z=new ZLibStream(input,CompressionMode.Decompress); await CpwProtocol.CopyBounded(z,output,entry.Size,ct); }
        return output.ToArray();
    }
    /// <summary>
    /// The MD5 covers a 4-byte little-endian Size followed by the stored bytes unchanged, the same
    /// layout Rebuild expects of a packed source file. The reads are synchronous and the digest
    /// comes back as uppercase hex in a completed task.
    /// </summary>
    public Task<string> PackedMd5(PckEntry entry, CancellationToken ct)
    {
        stream.Position=entry.Offset; using var md=IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        Span<byte> size=stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(size,entry.Size); md.AppendData(size);
        var buffer=ArrayPool<byte>.Shared.Rent(1<<16);
        try {
            for(long remaining=entry.Stored;remaining>0;)
            {
                ct.ThrowIfCancellationRequested();
                var read=stream.Read(buffer,0,(int)Math.Min(buffer.Length,remaining));
                // A zero-byte read before Stored bytes are consumed means the archive ended early.
                if(read==0) throw new InvalidDataException("Truncated PCK resource.");
                md.AppendData(buffer,0,read); remaining-=read;
            }
            ct.ThrowIfCancellationRequested(); return Task.FromResult(Convert.ToHexString(md.GetHashAndReset()));
        } finally { ArrayPool<byte>.Shared.Return(buffer); }
    }
    public async Task<CpwFingerprint> Fingerprint(PckEntry entry, CancellationToken ct)
    {
        stream.Position=entry.Offset;await using var bounded=new LimitedRead(stream,entry.Stored);
        if(entry.Stored==entry.Size)return await CpwProtocol.Fingerprint(bounded,entry.Size,ct);
        await using var z=new ZLibStream(bounded,CompressionMode.Decompress,true);return await CpwProtocol.Fingerprint(z,entry.Size,ct);
    }
    /// <summary>
    /// The SHA-256 covers the decoded content, not the stored bytes.
    /// </summary>
    public async Task<string> Hash(PckEntry entry, CancellationToken ct)
    {
        stream.Position=entry.Offset;await using var bounded=new LimitedRead(stream,entry.Stored);
        using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);Stream input=bounded;ZLibStream? z=null;
        // leaveOpen keeps the inflater from disposing the bounded reader, which has its own using.
        if(entry.Stored!=entry.Size)input=z=new ZLibStream(bounded,CompressionMode.Decompress,true);
        try{
        // The running total rejects output longer than Size as soon as it appears; output that is
        // too short is caught after the loop.
        var buf=new byte[1<<17];long total=0;int n;while((n=await input.ReadAsync(buf,ct))>0){total+=n;if(total>entry.Size)throw new InvalidDataException("Oversized PCK resource.");hash.AppendData(buf,0,n);}
        if(total!=entry.Size)throw new InvalidDataException("Truncated PCK resource.");return Convert.ToHexString(hash.GetHashAndReset());
        }finally{z?.Dispose();}
    }
    /// <summary>
    /// Data-area bytes that no entry claims. For example, with the index at 1012 and stored sizes
    /// totalling 900, 100 bytes are unreferenced.
    /// </summary>
    public long WastedBytes => Math.Max(0, index - 12 - Entries.Values.Sum(e => (long)e.Stored));
    public long ArchiveBytes => stream.Length;
    /// <summary>
    /// The rebuilt archive keeps the old header; a new index follows the data, then the updated
    /// footer, and finally the header length is patched.
    /// </summary>
    public async Task Rebuild(string destination, IReadOnlyDictionary<string,string> replacements, CancellationToken ct,IReadOnlyDictionary<string,string>? packedSources=null,bool compact=false,IProgress<TransferProgress>? progress=null)
    {
        var replaced=new HashSet<string>(replacements.Keys,StringComparer.OrdinalIgnoreCase);
        // Non-compact mode preserves the entire old stream; compact mode keeps the header plus the
        // stored bytes of entries that are not replaced.
        var preserved=compact?12+Entries.Values.Where(e=>!replaced.Contains(e.Name)).Sum(e=>(long)e.Stored):stream.Length;
        // Packed sources count without their 4-byte size header.
        var added=replacements.Sum(p=>packedSources!=null&&packedSources.TryGetValue(p.Key,out var packed)?new FileInfo(packed).Length-4:new FileInfo(p.Value).Length);
        // The 300 bytes per record cover an 8-byte guard plus the largest record of 288 bytes.
        var expected=checked(preserved+added+(Entries.Count+replacements.Count)*300L+footer.Length);
        SafeFiles.RequireSpace(destination,expected);
        if(!wide&&expected>2*Boundary(game))throw new IOException("This older 32-bit PCK would exceed its supported PCK/PKX capacity. Publish a compacted full archive instead.");
        // CreateNew refuses to overwrite an existing destination.
        using var output=new SplitPck(destination,FileMode.CreateNew,Boundary(game));
        // Working copies of the records, so patching offsets leaves Entries untouched.
        stream.Position=0;var records=Entries.ToDictionary(e=>e.Key,e=>e.Value.Record.ToArray(),StringComparer.OrdinalIgnoreCase);
        // The copy includes the old index and footer, which become unreferenced bytes ahead of the
        // new index, while the old data offsets stay valid.
        if(!compact)await stream.CopyToAsync(output,ct);
        else {
            var header=new byte[12];stream.ReadExactly(header);output.Write(header);
            long total=Entries.Values.Sum(e=>(long)e.Stored),done=0;
            foreach(var entry in Entries.Values.Where(e=>!replaced.Contains(e.Name))){
                ct.ThrowIfCancellationRequested();long offset=output.Position;stream.Position=entry.Offset;
                await using(var input=new LimitedRead(stream,entry.Stored))await CpwProtocol.CopyBounded(input,output,entry.Stored,ct);
                if(wide) BinaryPrimitives.WriteUInt64LittleEndian(records[entry.Name].AsSpan(offsetField),(ulong)offset);
                else BinaryPrimitives.WriteUInt32LittleEndian(records[entry.Name].AsSpan(offsetField),checked((uint)offset));
                // The total counts every entry's stored bytes, and Math.Max keeps it at least 1
                // for an empty archive.
                progress?.Report(new("Compacting "+Path.GetFileName(destination),done+=entry.Stored,Math.Max(1,total),false,false,"bytes"));
            }
        }
        foreach(var (name,path) in replacements){
            // An existing record is reused with its other fields intact; a new name gets a
            // zero-filled record of the larger allowed length.
            ct.ThrowIfCancellationRequested(); if(!records.TryGetValue(name,out var record)){
                record=new byte[game=="jd-reborn"?288:game=="swordsman-reborn"?280:276];
                // Fewer than 260 bytes leaves a zero byte within the name area, as the constructor
                // requires.
                var bytes=encoding.GetBytes(SafeFiles.Relative(name).Replace('/','\\')); if(bytes.Length>=260)throw new InvalidDataException("PCK filename too long."); bytes.CopyTo(record,0);records.Add(name,record);
            }
            // The source is opened even when a packed file is used, because its length becomes the
            // record's Size.
            var start=output.Position;using var source=File.OpenRead(path);if(source.Length>uint.MaxValue)throw new IOException("PCK resource too large.");
            if(wide)BinaryPrimitives.WriteUInt64LittleEndian(record.AsSpan(offsetField),(ulong)start);else BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(offsetField),checked((uint)start));
            var r=offsetField+(wide?8:4);BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(r),(uint)source.Length);
            if(packedSources!=null&&packedSources.TryGetValue(name,out var packedPath)){
                // The packed header must equal the source length; the copy then continues from
                // just after that header.
                using var packed=File.OpenRead(packedPath);var cpwHeader=new byte[4];await packed.ReadExactlyAsync(cpwHeader,ct);if(U32(cpwHeader,0)!=(ulong)source.Length)throw new IOException("CPW/PCK resource size differs.");
                BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(r+4),checked((uint)(packed.Length-4)));await packed.CopyToAsync(output,ct);continue;
            }
            // Equal Stored and Size mark the data as raw for Export, Hash and Fingerprint.
            BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(r+4),(uint)source.Length);
            await source.CopyToAsync(output, ct);
        }
        var directory=output.Position;var guard=new byte[8];
        foreach(var record in records.Values){ct.ThrowIfCancellationRequested();
            using var b=new MemoryStream();
            using(var z=new ZLibStream(b,CompressionLevel.Fastest,true))z.Write(record);
            // The compressed form is kept only when it is shorter than the record.
            var compressed=b.ToArray();var stored=compressed.Length<record.Length?compressed:record;
            // The guard halves encode the stored length with key and check, mirroring the
            // constructor's test.
            BinaryPrimitives.WriteUInt32LittleEndian(guard,(uint)stored.Length^key);BinaryPrimitives.WriteUInt32LittleEndian(guard.AsSpan(4),(uint)stored.Length^check);output.Write(guard);output.Write(stored);
        }
        var f=footer.ToArray();
        // Each branch reverses the mask the constructor uses to decode the index offset.
        if(game=="swordsman-reborn")BinaryPrimitives.WriteUInt64LittleEndian(f.AsSpan(4),(ulong)(directory^0x49AB7F1D33C3EDDBL));
        else if(wide)BinaryPrimitives.WriteUInt64LittleEndian(f.AsSpan(8),(ulong)(directory^unchecked((long)0xFFFFFFFFA8937462UL)));
        else BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(8),checked((uint)directory)^key);
        BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(f.Length-8),(uint)records.Count);output.Write(f);
        // The true length is known only once the footer is written, so header bytes 4 onward are
        // patched last.
        var actualLength=output.Length;output.Position=4;var width=wide?8:4;var value=new byte[width];
        if(wide)BinaryPrimitives.WriteUInt64LittleEndian(value,(ulong)actualLength);else BinaryPrimitives.WriteUInt32LittleEndian(value,checked((uint)actualLength));
        output.Write(value);output.Flush();
    }
    public void Dispose() => stream.Dispose();
    /// <summary>
    /// Writes the source header and a footer with no records, with the index placed at byte 12.
    /// </summary>
    public void CreateEmpty(string destination)
    {
        using var output=new SplitPck(destination,FileMode.CreateNew,Boundary(game));var header=new byte[12];stream.Position=0;stream.ReadExactly(header);
        var length=12+footer.Length;
        if(wide)BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(4),(ulong)length);else BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4),(uint)length);
        // These constants equal 12 XORed with the masks Rebuild uses, so the index decodes to 12,
        // right before the footer.
        var g=footer.ToArray();if(game=="swordsman-reborn")BinaryPrimitives.WriteUInt64LittleEndian(g.AsSpan(4),0x49AB7F1D33C3EDD7UL);else if(wide)BinaryPrimitives.WriteUInt64LittleEndian(g.AsSpan(8),0xFFFFFFFFA893746EUL);else BinaryPrimitives.WriteUInt32LittleEndian(g.AsSpan(8),12u^key);
        BinaryPrimitives.WriteUInt32LittleEndian(g.AsSpan(g.Length-8),0);output.Write(header);output.Write(g);output.Flush();
    }
    /// <summary>
    /// The entries as a tree: folders (Type 0) and files (Type 1), each named by its path in the
    /// archive.
    /// </summary>
    public AngelicaArchiveNode Root
    {
        get
        {
            // Folders are keyed by path with the root under "", and a new tree is built on each
            // access.
            var folders=new Dictionary<string,AngelicaArchiveNode>(StringComparer.OrdinalIgnoreCase){[""]=new("",null,null)};
            foreach(var entry in Entries.Values) Folder(entry.Name).Children.Add(new(entry.Name,this,entry));
            return folders[""];
            AngelicaArchiveNode Folder(string name)
            {
                // Returns the folder holding name, creating missing ancestors recursively. For
                // example, "a/b/c.txt" creates "a" under the root and then "a/b" under "a".
                var slash=name.LastIndexOf('/');var parent=slash<0?"":name[..slash];
                if(!folders.TryGetValue(parent,out var node)) Folder(parent).Children.Add(node=folders[parent]=new(parent,null,null));
                return node;
            }
        }
    }
}

/// <summary>One index record: the decoded record bytes with its data offset, size and stored size.</summary>
public sealed record PckEntry(string Name, byte[] Record, long Offset, uint Size, uint Stored);

public sealed class AngelicaArchiveNode(string name, AngelicaArchive? archive, PckEntry? entry)
{
    internal List<AngelicaArchiveNode> Children { get; } = [];
    /// <summary>
    /// Pre-order traversal: each child comes before its own descendants.
    /// </summary>
    public IEnumerable<AngelicaArchiveNode> Descendants => Children.SelectMany(c => c.Descendants.Prepend(c));
    /// <summary>
    /// Folder nodes carry no entry.
    /// </summary>
    public int Type => entry == null ? 0 : 1;
    public string Name => name;
    /// <summary>
    /// Runs the export on the pool, so a caller that blocks here never waits on its own context.
    /// </summary>
    public byte[] Read()
    {
        // The whole exported entry is collected in memory before it is returned.
        using var output = new MemoryStream();
        Task.Run(() => archive!.Export(entry!, output, CancellationToken.None)).GetAwaiter().GetResult();
        return output.ToArray();
    }
}
