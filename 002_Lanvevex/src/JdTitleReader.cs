/*
 * Reads the selected character's list of titles from another process through IJdMemory, following
 * a fixed pointer chain from the image base. TryRead first confirms through JdCharacterReader that
 * the expected character is selected. It then reads an array of active ids and keeps only those
 * that also own a non-empty 112-byte element row. Each kept id is looked up in a bucketed table to
 * read its UTF-16 name. Finally every pointer, count and copied block is read again and compared,
 * so a snapshot is returned only when nothing changed meanwhile; any bad read yields false.
 */
namespace Lanvevex;
using System.Text;
using System.Text.RegularExpressions;
public sealed class JdTitleReader
{
    private IJdMemory memory;
    private long imageBase;
    public JdTitleReader(IJdMemory memory, long imageBase)
    { this.memory = memory; this.imageBase = imageBase; }
    /// <summary>
    /// Refuses addresses below 0x10000 or whose last byte would pass 0x800000000000. A bad address
    /// or failed read throws InvalidOperationException, which TryRead turns into false.
    /// </summary>
    private byte[] Bytes(long a, int n)
    {
        var b = new byte[n];
        if (a < 0x10000 || a > 0x800000000000L - n || !memory.Read(a, b)) throw new InvalidOperationException();
        return b;
    }
    private long Q(long a) => BitConverter.ToInt64(Bytes(a, 8));
    private int I(long a) => BitConverter.ToInt32(Bytes(a, 4));
    /// <summary>
    /// Walks the chain at bucket id % count, where each node links to the next at offset 0 and
    /// holds its id at offset 16. For example, id 37 with count 10 starts at buckets + 56. Returns
    /// the matching node, or 0 when the chain ends. A revisited node, or a chain still going after
    /// 128 steps, throws.
    /// </summary>
    private long Find(long buckets, long count, int id)
    {
        if (count < 1 || count > 100000) throw new InvalidOperationException();
        var row = Q(buckets + (id % count) * 8L);
        var rows = new HashSet<long>();
        for (int i = 0; row != 0 && i < 128; row = Q(row), i++)
        {
            if (!rows.Add(row)) throw new InvalidOperationException();
            if (I(row + 16) == id) return row;
        }
        if (row != 0) throw new InvalidOperationException();
        return 0;
    }
    /// <summary>
    /// Reads up to 256 UTF-16 units until a zero unit, then removes '^' plus six hex digits and
    /// &amp;gfx(...) or &amp;image(...) markup, and trims. A control character, U+FFFD, an empty
    /// result or no terminator all throw.
    /// </summary>
    private string Name(long pointer)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < 256; i++)
        {
            var c = (char)BitConverter.ToUInt16(Bytes(pointer + i * 2L, 2));
            if (c == 0)
            {
                var value = Regex.Replace(sb.ToString(), @"\^[0-9a-fA-F]{6}|&(?:gfx|image)\([^)]*\)[#&]?", "").Trim();
                if (value.Length == 0) throw new InvalidOperationException();
                return value;
            }
            if (char.IsControl(c) || c == 65533) throw new InvalidOperationException();
            sb.Append(c);
        }
        throw new InvalidOperationException();
    }
    public bool TryRead(JdCharacter character, out JdTitleSnapshot? result)
    {
        result = null;
        try
        {
            var chars = new JdCharacterReader(memory, imageBase);
            if (!chars.TryRead(out var selected) || selected != character) return false;
            var playerMgt = Q(imageBase + 0x15FABF0);
            var chain = Q(playerMgt + 56);
            var players = Q(chain + 96);
            // The roster entry must carry the selected character's role id, or the read is
            // dropped.
            if (I(players + 1344) != character.RoleId) return false;
            var count = I(players + 16308); var created = I(players + 4348);
            var source = Q(players + 16312); var capacity = Q(players + 16336);
            // capacity is the number of 8-byte slots in the active array. It is capped at 4096 so
            // the copy stays bounded, and zero gives an empty array.
            if (capacity < 0 || capacity > 4096) return false;
            var active = capacity == 0 ? Array.Empty<byte>() : Bytes(source, checked((int)capacity * 8));
            var user = Q(playerMgt + 4216); var userBuckets = Q(user + 24); var userCount = Q(user + 48);
            var elementManager = Q(playerMgt + 1248);
            var range = Bytes(elementManager + 2240, 32);
            var begin = BitConverter.ToInt64(range); var end = BitConverter.ToInt64(range, 24);
            // The range's fourth word is an element count from 0 to 4096, and the third word must
            // be at least that count. The second word must equal begin + count * 112, so a count
            // of 3 needs begin + 336.
            if (end < 0 || end > 4096 || BitConverter.ToInt64(range, 16) < end || BitConverter.ToInt64(range, 8) != begin + end * 112) return false;
            var banks = Q(elementManager + 13992); var rows = Q(elementManager + 14024);
            // The bank must point at the same block, and the row definition must report a 112-byte
            // stride, before the rows are parsed.
            if (Q(banks + 568) != begin || I(rows + 284) != 112) return false;
            var elements = end == 0 ? Array.Empty<byte>() : Bytes(begin, checked((int)end * 112));
            var wanted = new HashSet<int>();
            // Keeps ids from 1 to 32767, read at row offset 68, whose last 40 bytes are not all
            // zero; only these are reported.
            for (int i = 0; i < end; i++)
            {
                var row = i * 112; var id = BitConverter.ToInt32(elements, row + 68);
                if (id > 0 && id <= short.MaxValue && elements.AsSpan(row + 72, 40).IndexOfAnyExcept((byte)0) >= 0) wanted.Add(id);
            }
            var titles = new List<JdStatTitle>(); var seen = new HashSet<int>();
            for (int i = 0; i < capacity; i++)
            {
                // The id is the first two bytes of each 8-byte slot. A zero or repeated id voids
                // the read, ids over 32767 or not wanted are skipped, and a kept id that Find
                // cannot resolve also voids it.
                var id = BitConverter.ToUInt16(active, i * 8); if (id == 0 || !seen.Add(id)) return false;
                if (id > short.MaxValue || !wanted.Contains(id)) continue;
                var row = Find(userBuckets, userCount, id); if (row == 0) return false;
                titles.Add(new JdStatTitle(id, Name(Q(row + 8))));
            }
            // Re-reads the chain, the range, the element block, the selection, the counters and
            // the active array. Any difference means memory moved mid-read.
            if (Q(playerMgt + 1248) != elementManager || !range.SequenceEqual(Bytes(elementManager + 2240, 32)) ||
                (elements.Length != 0 && !elements.SequenceEqual(Bytes(begin, elements.Length))) ||
                !chars.TryRead(out selected) || selected != character || Q(imageBase + 0x15FABF0) != playerMgt ||
                Q(playerMgt + 56) != chain || Q(chain + 96) != players || Q(players + 16312) != source ||
                Q(players + 16336) != capacity || I(players + 16308) != count || I(players + 4348) != created ||
                (capacity > 0 && !active.SequenceEqual(Bytes(source, (int)capacity * 8)))) return false;
            // count and created are passed positionally as CurrentStatId and CosmeticId.
            result = new JdTitleSnapshot(count, created, titles);
            return true;
        }
        catch (InvalidOperationException) { return false; }
        catch (OverflowException) { return false; }
    }
}
public sealed record JdStatTitle(int Id, string Name);
public sealed record JdTitleSnapshot(int CurrentStatId, int CosmeticId, IReadOnlyList<JdStatTitle> Titles);
