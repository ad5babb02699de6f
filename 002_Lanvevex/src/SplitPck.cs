/*
 * Presents a package split across two files as one seekable stream. Bytes before boundary live in
 * the given path, and the rest live in a sibling file with the .pkx extension at offset zero. Each
 * read or write maps the logical position to one file and offset. A read never crosses the
 * boundary in one call, while a write loops across it and creates the continuation on demand.
 * LimitedRead passes reads through to another stream, up to a fixed byte count.
 */
namespace Lanvevex
{
    public sealed class SplitPck : System.IO.Stream
    {
        readonly System.IO.FileStream first;
        System.IO.FileStream? second;
        readonly string secondPath;
        readonly long boundary;
        readonly bool write;
        long position;

        public SplitPck(string path, System.IO.FileMode mode, long boundary, bool allowConcurrentWriter = false)
        {
            this.boundary = boundary;
            // Every mode other than Open is write mode, which opens the first file ReadWrite and
            // shares it for reading only.
            write = mode != System.IO.FileMode.Open;
            secondPath = System.IO.Path.ChangeExtension(path, ".pkx");
            first = new System.IO.FileStream(path, mode, write ? System.IO.FileAccess.ReadWrite : System.IO.FileAccess.Read, write || !allowConcurrentWriter ? System.IO.FileShare.Read : System.IO.FileShare.ReadWrite, 131072);
            if (!write && System.IO.File.Exists(secondPath))
            {
                // With a continuation present, the first file must be exactly boundary bytes long,
                // or all logical offsets past it would shift; the first handle is closed before
                // throwing.
                if (first.Length != boundary)
                {
                    first.Dispose();
                    throw new System.IO.InvalidDataException("PCK split boundary differs from this game's layout.");
                }
                try { second = new System.IO.FileStream(secondPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, allowConcurrentWriter ? System.IO.FileShare.ReadWrite : System.IO.FileShare.Read, 131072); }
                catch { first.Dispose(); throw; }
            }
        }
        /// <summary>
        /// With boundary 100 and a 40-byte .pkx, Length is 140; without a continuation it is the
        /// first file's length.
        /// </summary>
        public override long Length => second == null ? first.Length : boundary + second.Length;
        /// <summary>
        /// Only the logical offset is stored, and the files are positioned on each call, so seeking
        /// past Length is allowed and reads there return 0.
        /// </summary>
        public override long Position { get => position; set => position = value >= 0 ? value : throw new System.IO.IOException("Negative PCK offset."); }
        public override bool CanRead => true;
        public override bool CanWrite => write;
        public override bool CanSeek => true;
        public override int Read(byte[] b, int o, int n) => Read(b.AsSpan(o, n));
        public override int Read(System.Span<byte> b)
        {
            if (position >= Length)
            {
                return 0;
            }
            // An offset at or past boundary with no continuation file open throws instead of
            // reading.
            System.IO.FileStream f = position < boundary ? first : (second ?? throw new System.IO.IOException("Missing PCK continuation."));
            f.Position = position < boundary ? position : position - boundary;
            // The request is clamped at the boundary; e.g. boundary 100, position 90, 32-byte
            // buffer reads at most 10 bytes, and the next call starts in .pkx at offset 0.
            int read = f.Read(b[..(int)System.Math.Min(b.Length, position < boundary ? boundary - position : Length - position)]);
            position += read;
            return read;
        }
        public override void Write(byte[] b, int o, int n) => Write(b.AsSpan(o, n));
        public override void Write(System.ReadOnlySpan<byte> b)
        {
            while (!b.IsEmpty)
            {
                System.IO.FileStream f;
                if (position < boundary)
                {
                    f = first;
                }
                else
                {
                    // The continuation is created with CreateNew on the first write past the
                    // boundary, so an existing .pkx makes that write fail.
                    f = second ?? (second = new System.IO.FileStream(secondPath, System.IO.FileMode.CreateNew, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read, 131072));
                }
                f.Position = position < boundary ? position : position - boundary;
                // Before the boundary a chunk fills only the remaining room; e.g. boundary 100,
                // position 95, 20 bytes writes 5 to the first file, then 15 to .pkx.
                int count = (int)System.Math.Min(b.Length, position < boundary ? boundary - position : b.Length);
                f.Write(b[..count]);
                position += count;
                b = b[count..];
            }
        }
        /// <summary>
        /// The result goes through the Position setter, so a negative target throws IOException.
        /// </summary>
        public override long Seek(long offset, System.IO.SeekOrigin origin) => Position = (origin == System.IO.SeekOrigin.Begin ? 0 : origin == System.IO.SeekOrigin.Current ? Position : Length) + offset;
        public override void SetLength(long value) => throw new System.NotSupportedException();
        public override void Flush() { first.Flush(true); second?.Flush(true); }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                first.Dispose();
                second?.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Once remaining reaches zero, reads pass an empty span to the source and return 0. Disposing
    /// this wrapper does not dispose the source.
    /// </summary>
    sealed class LimitedRead(System.IO.Stream source, long remaining) : System.IO.Stream
    {
        readonly System.IO.Stream source = source; long remaining = remaining;
        public override int Read(byte[] b, int o, int n) => Read(b.AsSpan(o, n));
        public override int Read(System.Span<byte> b)
        {
            int r = source.Read(b[..(int)System.Math.Min(b.Length, remaining)]);
            remaining -= r;
            return r;
        }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new System.NotSupportedException();
        public override long Position { get => throw new System.NotSupportedException(); set => throw new System.NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long a, System.IO.SeekOrigin b) => throw new System.NotSupportedException();
        public override void SetLength(long a) => throw new System.NotSupportedException();
        public override void Write(byte[] b, int o, int n) => throw new System.NotSupportedException();
    }
}
