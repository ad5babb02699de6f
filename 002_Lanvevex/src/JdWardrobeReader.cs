/*
 * Reads the wardrobe dialog from another process: three slots of selectable ids, the current id
 * per slot, and a display name for each id. TryRead confirms the expected character and checks the
 * UI state. It then finds the dialog by hashing its name and walking a string-keyed bucket table.
 * Each slot id is resolved through a table whose rows index into an array of 876-byte records
 * holding the name. Every block read is recorded and compared once more at the end. Resolved names
 * are cached per address read at group + 1248, and are committed only after a successful read.
 */
namespace Lanvevex;
using System.Text;
using System.Text.RegularExpressions;
public sealed record JdWardrobeChoice(int Slot, int Id, string Name);
public sealed record JdWardrobeSnapshot(long Dialog, IReadOnlyList<int> Current, IReadOnlyList<JdWardrobeChoice> Choices);
public sealed class JdWardrobeReader
{
    private IJdMemory memory;
    private long imageBase;
    /// <summary>
    /// Maps each id to its name, and is valid only for the address held in cachedElements.
    /// </summary>
    private readonly Dictionary<int, string> names = new();
    private long cachedElements;
    public JdWardrobeReader(IJdMemory memory, long imageBase)
    { this.memory = memory; this.imageBase = imageBase; }
    public bool TryRead(JdCharacter expected, out JdWardrobeSnapshot? snapshot)
    {
        snapshot = null;
        // The local Bytes helper appends every block it reads here, so the final pass can confirm
        // each one is unchanged.
        var checks = new List<(long Address, byte[] Bytes)>();
        try
        {
            var chars = new JdCharacterReader(memory, imageBase);
            if (!chars.TryRead(out var selected) || selected != expected) return false;
            var group = Q(imageBase + 0x15FABF0);
            var chain = Q(group + 56);
            var stateMgt = Q(chain + 8);
            var state = Q(stateMgt + 16);
            // Continues only when the state manager holds 1 at offset 24 and the state object's
            // first word equals a fixed image-relative value.
            if (I(stateMgt + 24) != 1 || Q(state) != imageBase + 0x10AA428) return false;
            uint hash = 0;
            // Computes h = h * 31 + c over the dialog name in uint arithmetic; the bucket chosen
            // is h % buckets.
            foreach (var ch in "Win_Dye_Fashion_Wardrobe_Unfold") hash = hash * 31 + ch;
            var buckets = Q(state + 1048); var rows = Q(state + 1024);
            if (buckets < 1 || buckets > 100000) return false;
            long row = Q(rows + (hash % (uint)buckets) * 8);
            long dialog = 0;
            var seenRows = new HashSet<long>();
            // Each 32-byte node holds the next node at 0, a value at 16 and a key pointer at 24.
            // The key must equal the name including its zero byte. A revisited node returns false,
            // and after 128 nodes dialog stays 0.
            for (int guard = 0; guard < 128 && row != 0; guard++)
            {
                if (!seenRows.Add(row)) return false;
                var rowBytes = Bytes(row, 32);
                var keyPtr = BitConverter.ToInt64(rowBytes, 24);
                var keyBytes = Bytes(keyPtr, "Win_Dye_Fashion_Wardrobe_Unfold".Length + 1);
                if (Encoding.ASCII.GetString(keyBytes) == "Win_Dye_Fashion_Wardrobe_Unfold\0")
                {
                    dialog = BitConverter.ToInt64(rowBytes, 16); break;
                }
                row = BitConverter.ToInt64(rowBytes, 0);
            }
            if (dialog == 0 || Q(dialog) != imageBase + 0x11220C0) return false;
            // Three 32-bit slot lengths start at dialog + 0x400. The current ids start at dialog +
            // 0xF0C, and each must lie between 0 and 10000000.
            var lengths = Bytes(dialog + 0x400, 12);
            var currentBytes = Bytes(dialog + 0xF0C, 12);
            var current = Enumerable.Range(0, 3).Select(i => BitConverter.ToInt32(currentBytes, i * 4)).ToArray();
            if (current.Any(i => i < 0 || i > 10000000)) return false;
            var player = Q(group + 1248);
            // A new address may mean different records, so the cache is emptied.
            if (cachedElements != player) { names.Clear(); cachedElements = player; }
            var missing = new Dictionary<int, string>();
            var user = Q(player + 13648); var userBuckets = Q(player + 13672);
            if (userBuckets < 1 || userBuckets > 1000000) return false;
            var store = Q(player + 13992); var rowDefinition = Q(player + 14024);
            var choices = new List<JdWardrobeChoice>();
            for (int slot = 0; slot < 3; slot++)
            {
                int count = BitConverter.ToInt32(lengths, slot * 4);
                if (count < 0 || count > 100) return false;
                // Slot ids sit in 0x190-byte blocks from dialog + 0x41C, so slot 2 starts at
                // dialog + 0x73C. Each slot holds 0 to 100 distinct positive ids.
                var ids = Bytes(dialog + 0x41C + slot * 0x190, count * 4);
                var seen = new HashSet<int>();
                for (int ci = 0; ci < count; ci++)
                {
                    int id = BitConverter.ToInt32(ids, ci * 4);
                    if (id <= 0 || id > 10000000 || !seen.Add(id)) return false;
                    if (names.TryGetValue(id, out var cached)) { choices.Add(new JdWardrobeChoice(slot, id, cached)); continue; }
                    // Searches bucket id % userBuckets, with nodes linked at offset 0 and the id
                    // at offset 20. The found row must hold 4 at offset 12 and an index from 0 to
                    // 1000000.
                    var userRow = Q(user + (id % userBuckets) * 8L); var rows2 = new HashSet<long>();
                    while (userRow != 0 && I(userRow + 20) != id) { if (!rows2.Add(userRow) || rows2.Count > 128) return false; userRow = Q(userRow); }
                    if (userRow == 0 || I(userRow + 12) != 4) return false;
                    int index = I(userRow + 16); if (index < 0 || index > 1000000 || I(rowDefinition + 16) != 876) return false;
                    // Index 2 gives the store base + 1752, and the record's first int must repeat
                    // the id.
                    var value = Q(store + 32) + index * 876L;
                    if (I(value) != id) return false;
                    var titleBytes = Bytes(value + 12, 64);
                    // The name is up to 32 UTF-16 units at record + 12 and needs a terminator
                    // after at least one character. '^' plus six hex digits is removed, and \f and
                    // \a become spaces.
                    var title = Encoding.Unicode.GetString(titleBytes); int end = title.IndexOf('\0');
                    if (end < 1) return false; title = title[..end];
                    title = Regex.Replace(title, @"\^[0-9a-fA-F]{6}", "").Replace('\f', ' ').Replace('\a', ' ').Trim();
                    if (title.Any(char.IsControl) || title.Contains('�')) return false;
                    missing[id] = title; choices.Add(new JdWardrobeChoice(slot, id, title));
                }
                // A nonzero current id must appear among that slot's listed ids.
                if (current[slot] > 0 && !choices.Any(c => c.Slot == slot && c.Id == current[slot])) return false;
            }
            // A failed read or any changed byte means the dialog changed during the walk.
            foreach (var (address, expectedBytes) in checks)
            {
                var actual = new byte[expectedBytes.Length];
                if (!memory.Read(address, actual) || !expectedBytes.AsSpan().SequenceEqual(actual)) return false;
            }
            if (!chars.TryRead(out selected) || selected != expected) return false;
            // Names enter the cache only here, so a failed attempt leaves no partial entries.
            foreach (var pair in missing) names[pair.Key] = pair.Value;
            snapshot = new JdWardrobeSnapshot(dialog, current, choices); return true;

            // Allows 0 to 4096 bytes per read, with the same address limits as the title reader,
            // and records each buffer in checks.
            byte[] Bytes(long a, int n)
            {
                if (a < 0x10000 || n < 0 || n > 4096 || a > 0x800000000000L - n) throw new InvalidOperationException();
                var buffer = new byte[n]; if (!memory.Read(a, buffer)) throw new InvalidOperationException();
                checks.Add((a, buffer)); return buffer;
            }
            long Q(long a) => BitConverter.ToInt64(Bytes(a, 8));
            int I(long a) => BitConverter.ToInt32(Bytes(a, 4));
        }
        catch (InvalidOperationException) { return false; }
        catch (OverflowException) { return false; }
    }
}
