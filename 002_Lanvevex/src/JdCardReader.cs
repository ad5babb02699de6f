/*
 * Reads the card bag and active formation from game memory and accepts them only as a consistent
 * snapshot. TryRead follows a pointer chain from the image base into each list's header, slot
 * pointer table, per-slot item pair and name text, keeping every raw block it read. It then
 * re-reads all those blocks, the character and the unlocked-slot byte, and publishes cards,
 * UnlockedSlots and EmptyBagSlots only if nothing changed. A failed or implausible read returns
 * false with empty results.
 */
namespace Lanvevex;

public static class JdCardLocation
{
    public const string Active = "Active formation";
    public const string Bag = "Card bag";
}

public sealed record JdCard(string Location, int Index, int TemplateId, string Name, long RuntimeAddress)
{
    /// <summary>
    /// Bag cards give for example "card1:Bag:3:1234" for index 3 and template 1234; any other
    /// location is written as "Active".
    /// </summary>
    public string Key => $"card1:{(Location == JdCardLocation.Bag ? "Bag" : "Active")}:{Index}:{TemplateId}";
    public string Reference { get; init; } = "";

    /// <summary>
    /// Returns Name alone unless Reference is valid, its third ':'-separated field parses as JSON
    /// and Family is "Card". A level is appended only when its array has exactly one non-negative
    /// entry, so Level [5] gives "Name · Level 5". Malformed JSON also falls back to Name.
    /// </summary>
    public string Description()
    {
        if (!JdItemReference.Valid(Reference)) return Name;
        try
        {
            var properties = System.Text.Json.JsonSerializer.Deserialize<JdItemReference.Properties>(Reference.Split(':', 3)[2]);
            if (properties?.Family != "Card") return Name;
            var parts = new List<string> { Name };
            foreach (var (key, format) in new[] { ("Level", "Level {0}"), ("UltimateLevel", "Ultimate level {0}") })
            {
                if (properties.Values.TryGetValue(key, out int[]? v) && v.Length == 1 && v[0] >= 0) parts.Add(string.Format(L.T(format), v[0]));
            }
            return string.Join(" · ", parts);
        }
        catch (System.Text.Json.JsonException)
        {
            return Name;
        }
    }
}

public sealed class JdCardReader(IJdMemory memory, long imageBase)
{
    const int BagStride = 1024, SlotsOffset = 13480, PlayerOffset = 13488, UnlockedOffset = 42112;
    readonly IJdMemory _memory = memory;
    readonly long _imageBase = imageBase;
    public int UnlockedSlots { get; private set; }
    public IReadOnlyList<int> EmptyBagSlots { get; private set; } = Array.Empty<int>();

    /// <summary>
    /// Rejects addresses below 65536 and reads whose end would pass the upper bound; data is
    /// allocated even when the read fails.
    /// </summary>
    bool Read(long address, int size, out byte[] data)
    {
        data = new byte[size];
        return address >= 65536 && address < 0x7FFFFFFF0000 - size && _memory.Read(address, data);
    }

    /// <summary>
    /// Also requires the value read to fall in the same range, because callers follow it as a
    /// pointer.
    /// </summary>
    bool Q(long address, out long value)
    {
        value = 0;
        if (!Read(address, 8, out byte[] data)) return false;
        value = BitConverter.ToInt64(data);
        return value >= 65536 && value < 0x7FFFFFFF0000;
    }

    public bool TryRead(JdCharacter expected, out IReadOnlyList<JdCard> cards)
    {
        // Published state is cleared first, so a failed read leaves zero unlocked slots and no
        // empty bag slots.
        UnlockedSlots = 0; EmptyBagSlots = Array.Empty<int>(); cards = Array.Empty<JdCard>();
        var characters = new JdCharacterReader(_memory, _imageBase);
        if (!(characters.TryRead(out var before) && before == expected && Q(_imageBase + 0x15FABF0, out long view) && Q(view + 56, out long formation) && Q(formation + 96, out long snapshot))) return false;
        // The byte must be 0 to 9; it is published plus one, giving 1 to 10 unlocked slots.
        if (!Read(snapshot + UnlockedOffset, 1, out byte[] unlockedBefore) || unlockedBefore[0] > 9) return false;
        var empty = new List<int>(); var result = new List<JdCard>(); var reads = new List<(long Address, byte[] Data)>(); var pairs = new HashSet<long>();
        foreach (var (location, slotOffset, capacity) in new[] { (JdCardLocation.Bag, SlotsOffset, BagStride), (JdCardLocation.Active, PlayerOffset, 32) })
        {
            if (!Read(snapshot + slotOffset, 8, out byte[] headerPointer)) return false;
            reads.Add((snapshot + slotOffset, headerPointer)); long header = BitConverter.ToInt64(headerPointer);
            // The header's first eight bytes must equal a fixed image-relative value; the slot
            // table pointer sits at offset 24 and the count at 32.
            if (!Read(header, 40, out byte[] headerData) || BitConverter.ToInt64(headerData) != _imageBase + 0x109B0E8) return false;
            reads.Add((header, headerData));
            long slotTable = BitConverter.ToInt64(headerData, 24); int count = BitConverter.ToInt32(headerData, 32); if (count < 0 || count > capacity) return false;
            if (count == 0) continue;
            if (!Read(slotTable, count * 8, out byte[] pointers)) return false;
            reads.Add((slotTable, pointers));
            for (int index = 0; index < count; index++)
            {
                long slot = BitConverter.ToInt64(pointers, index * 8);
                // A null pointer is an empty slot; only bag indexes are recorded as empty.
                if (slot == 0) { if (location == JdCardLocation.Bag) empty.Add(index); continue; }
                // A slot pointer seen twice in either list fails the whole read.
                if (!pairs.Add(slot) || !Read(slot, 16, out byte[] pair)) return false; reads.Add((slot, pair));
                long item = BitConverter.ToInt64(pair);
                // One other item kind in the bag is skipped; any kind other than a card fails the
                // read.
                if (item == _imageBase + 0x10A2710 && location == JdCardLocation.Bag) continue;
                if (item != _imageBase + 0x10A27D8) return false;
                int templateId = BitConverter.ToInt32(pair, 12); if (templateId <= 0 || !Read(slot + 152, 8, out byte[] textHolder)) return false; reads.Add((slot + 152, textHolder));
                // The name is read as UTF-16 starting 4 bytes past the stored pointer, at most 64
                // units; it must end in a zero unit and contain no control characters.
                long text = BitConverter.ToInt64(textHolder) + 4; var name = new System.Text.StringBuilder(); bool terminated = false;
                for (int offset = 0; offset < 64; offset++)
                {
                    if (!Read(text + offset * 2, 2, out byte[] unit)) return false;
                    char value = (char)BitConverter.ToUInt16(unit); if (value == 0) { terminated = true; break; } if (char.IsControl(value)) return false; name.Append(value);
                }
                // Strips a caret followed by six hex digits, so "^ff0000Fire" becomes "Fire".
                var cleanName = System.Text.RegularExpressions.Regex.Replace(name.ToString(), @"\^[0-9a-fA-F]{6}", "").Trim();
                if (!terminated || cleanName.Length == 0) return false;
                // The return value is ignored; the card keeps whatever reference is written out.
                JdItemReference.TryRead(_memory, slot, item - _imageBase, templateId, out string reference);
                result.Add(new(location, index, templateId, cleanName, slot) { Reference = reference });
            }
        }
        // Re-reads every recorded block and compares bytes, then the character and unlocked byte,
        // so a list that changed mid-read is rejected rather than returned half-updated.
        if (!(reads.All(r => Read(r.Address, r.Data.Length, out byte[] d) && d.SequenceEqual(r.Data)) && characters.TryRead(out var after) && after == expected && Read(snapshot + UnlockedOffset, 1, out byte[] unlockedAfter) && unlockedBefore.SequenceEqual(unlockedAfter))) return false;
        UnlockedSlots = unlockedBefore[0] + 1; EmptyBagSlots = empty; cards = result;
        return true;
    }
}
