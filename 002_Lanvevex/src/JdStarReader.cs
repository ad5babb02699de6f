/*
 * Takes a consistent snapshot, through the memory interface, of the star items in the character's
 * bag and active slots. TryRead confirms the expected character, follows a fixed pointer chain to
 * two pointer arrays, checks each star object's vtable, template and name fields, and decodes its
 * essence. Every read is recorded and read again at the end, and any changed bytes, out-of-range
 * address, failed read or failed check rejects the whole snapshot. Items and empty slot lists are
 * published only on success, and LastFailure holds the reason for the last rejection.
 */
using System.Text;
namespace Lanvevex;

/// <summary>Owned StarSystem and its Bag/Active pointer arrays.</summary>
public sealed class JdStarReader(IJdMemory memory, long imageBase) {
    public const long BagOffset = 0x34d8, MapOffset = 0x34e0, StarVtable = 0x10a35c8;
    private readonly JdCharacterReader characters = new(memory, imageBase);
    public IReadOnlyList<int> EmptyBagSlots { get; private set; } = [];
    public IReadOnlyList<int> EmptyMapSlots { get; private set; } = [];
    public string LastFailure { get; private set; } = "";

    /// <summary>Rejects inaccessible or changing snapshots.</summary>
    public bool TryRead(JdCharacter expected, out IReadOnlyList<JdStarItem> items) {
        items = [];
        // This generic message stays unless the final re-read finds changed bytes, and it is
        // cleared on success.
        LastFailure = "Validation rejected";
        var reads = new List<(long Address, byte[] Bytes)>();
        // Addresses must be at or above 0x10000 and sizes at most 4096 bytes; a bad range or
        // failed read throws, and the outer catch turns that into false.
        byte[] Bytes(long address, int size) {
            if (address is < 0x10000 || size is < 0 or > 4096 || address > 0x7fff_ffff_0000 - size) throw new InvalidOperationException();
            var bytes = new byte[size];
            if (!memory.Read(address, bytes)) throw new InvalidOperationException();
            reads.Add((address, bytes)); return bytes;
        }
        long Pointer(long address) => BitConverter.ToInt64(Bytes(address, 8));
        try {
            // The character is checked both before and after the walk, so items are never credited
            // to a different character that loaded partway through.
            if (!characters.TryRead(out var before) || before != expected) return false;
            long core = Pointer(imageBase + 0x15fabf0), module = Pointer(core + 0x38), root = Pointer(module + 0x60);
            var empty = new List<int>(); var freeMap = new List<int>(); var parsed = new List<JdStarItem>(); var seen = new HashSet<(int Type, int Slot)>();
            // The Bag array may hold up to 0xfc slots, while Active must hold exactly 28, the same
            // count JdStarSummary walks.
            foreach (var (location, offset, capacity) in new[] { ("Bag", BagOffset, 0xfc), ("Active", MapOffset, 28) }) {
                var ranges = Bytes(Pointer(root + offset), 0x28);
                // The array header's first word must match a fixed image-relative value, or the
                // layout is treated as unexpected and rejected.
                if (BitConverter.ToInt64(ranges) != imageBase + 0x109b0e8) return false;
                int count = BitConverter.ToInt32(ranges, 32); if (count is < 0 || count > capacity || location == "Active" && count != 28) return false;
                var pointers = Bytes(BitConverter.ToInt64(ranges, 24), count * 8);
                for (int slot = 0; slot < count; slot++) {
                    long address = BitConverter.ToInt64(pointers, slot * 8);
                    // A null pointer marks a free slot and is recorded for its location instead of
                    // being rejected.
                    if (address == 0) { (location == "Bag" ? empty : freeMap).Add(slot); continue; }
                    if (BitConverter.ToInt64(Bytes(address, 8)) != imageBase + StarVtable) return false;
                    int template = BitConverter.ToInt32(Bytes(address + 0xc, 4)); if (template <= 0) return false;
                    if (!JdStarEssence.TryDecode(Bytes(address + 0x88, 112), out var essence)) return false;
                    var name = Bytes(BitConverter.ToInt64(Bytes(address + 0x80, 8)), 68);
                    if (BitConverter.ToInt32(name) != template) return false;
                    // The name block holds the template id followed by 32 UTF-16 characters; the
                    // id is the text before the first null, and a missing or leading null throws.
                    string text = Encoding.Unicode.GetString(name, 4, 64), id = text[..(text.IndexOf('\0') is var cut && cut > 0 ? cut : throw new InvalidOperationException())];
                    // Active stars need constellation type 1, 2, 4 or 8, a slot from 0 to 6, and a
                    // type-slot pair not already seen.
                    if (id.Any(char.IsControl) || id.Contains('�') || location == "Active" && ((essence.ConstellationType is 1 or 2 or 4 or 8) == false || essence.Slot is < 0 or > 6 || !seen.Add((essence.ConstellationType, essence.Slot)))) return false;
                    parsed.Add(new(location, slot, template, id, essence) { RuntimeAddress = address });
                }
            }
            // Reading every recorded range a second time catches memory that changed while the
            // chain was being walked.
            foreach (var (address, bytes) in reads) {
                var actual = new byte[bytes.Length];
                if (!memory.Read(address, actual) || !bytes.AsSpan().SequenceEqual(actual)) { LastFailure = $"Snapshot changed at {address:X}"; return false; }
            }
            if (!characters.TryRead(out var after) || after != expected) return false;
            EmptyBagSlots = empty; EmptyMapSlots = freeMap; items = parsed; LastFailure = ""; return true;
        } catch (InvalidOperationException) { return false; }
    }
}
