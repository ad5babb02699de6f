using System.Text;

namespace Lanvevex;

/// <summary>
/// Reads runtime inventory arrays and their item identity.
/// </summary>
public sealed class JdInventoryReader {
    private IJdMemory memory;
    private long imageBase;
    private readonly JdCharacterReader characterReader;

    public JdInventoryReader(IJdMemory memory, long imageBase) {
        this.memory = memory;
        this.imageBase = imageBase;
        characterReader = new(this.memory, imageBase);
    }

    /// <summary>
    /// Rejects addresses below 0x10000 and ranges that would reach 0x7fffffff0000. The buffer is
    /// allocated even when the read fails, so callers must check the result and not just the data.
    /// </summary>
    private bool Read(long address, int size, out byte[] data) {
        data = new byte[size];
        return address >= 0x10000
            && address < 0x7fffffff0000 - size
            && memory.Read(address, data);
    }

    /// <summary>
    /// Accepts the 8-byte value only if it lies in the same address window Read uses. After a
    /// successful read that fails the range check, value still holds the rejected number.
    /// </summary>
    private bool Pointer(long address, out long value) {
        value = 0;
        return Read(address, 8, out var data)
            && (value = BitConverter.ToInt64(data)) is >= 0x10000 and < 0x7fffffff0000;
    }

    /// <summary>
    /// Looks up key in a chained hash table whose 48-byte header sits at game+416, with the bucket
    /// array at offset 16 and the capacity at offset 40. The lookup succeeds only if that header is
    /// byte-identical before and after the walk, so a table rebuilt mid-walk is rejected.
    /// </summary>
    private bool SoulstoneName(long game, int key, out long address) {
        address = 0;
        long fields = game + 416;
        if (!Read(fields, 48, out var before)) return false;
        long capacity = BitConverter.ToInt64(before, 40);
        long table = BitConverter.ToInt64(before, 16);
        // The capacity bound keeps the modulo away from zero. For example, key 800 with capacity
        // 64 reads bucket 800 % 64 = 32, at table+256.
        if (capacity is <= 0 or > 1000000
            || !Read(table + key % capacity * 8, 8, out var findHead))
            return false;
        long node = BitConverter.ToInt64(findHead);
        HashSet<long> seen = [];
        // The walk stops after 128 nodes. Revisiting a node fails the lookup instead of silently
        // ending it.
        for (int steps = 0; node != 0 && steps < 128; ++steps) {
            if (!seen.Add(node) || !Read(node, 24, out var item))
                return false;
            // Node layout: next pointer at offset 0, value pointer at 8, key at 16.
            if (BitConverter.ToInt32(item, 16) == key) {
                long pointer = BitConverter.ToInt64(item, 8);
                return Pointer(pointer, out address)
                    && Read(fields, 48, out var after)
                    && before.AsSpan().SequenceEqual(after);
            }
            node = BitConverter.ToInt64(item);
        }
        return false;
    }

    /// <summary>
    /// Follows the fixed chain image base → game → run → host, and every link must pass Pointer.
    /// </summary>
    private bool Root(out long game, out long run, out long host) {
        game = run = host = 0;
        return Pointer(imageBase + 0x15fabf0, out game)
            && Pointer(game + 56, out run)
            && Pointer(run + 96, out host);
    }

    /// <summary>
    /// Records where item pointers sit in the bag and equipped containers, without reading the
    /// items themselves. It succeeds only if the character, the root chain, the container headers
    /// and the element arrays are unchanged at the end, so the layout comes from one consistent
    /// snapshot.
    /// </summary>
    public bool TryReadLayout(
        JdCharacter expected,
        out JdInventoryLayout layout) {
        layout = new([]);
        if (!characterReader.TryRead(out var current) || current != expected
            || !Root(out long expectedGame, out long expectedRun,
                     out long expectedHost))
            return false;
        List<JdInventoryPosition> positions = [];
        List<(long,long,long,byte[],byte[])> anchors = [];
        HashSet<long> expectedItems = [];
        foreach (var (key, member) in new[] {
            ("Bag", 0x3340L), ("Equipped", 0x3348L)
        }) {
            // The header's first word must equal a fixed image-relative value. The element pointer
            // is at offset 24 and the count at offset 32, limited to 0..512, so at most 4096 bytes
            // are read.
            if (!Pointer(expectedHost + member, out long container)
                || !Read(container, 40, out var header)
                || BitConverter.ToInt64(header) != imageBase + 0x109b0e8
                || BitConverter.ToInt32(header, 32) is < 0 or > 512)
                return false;
            int count = BitConverter.ToInt32(header, 32);
            long elements = BitConverter.ToInt64(header, 24);
            if (!Read(elements, count * 8, out var elementData))
                return false;
            anchors.Add((member, container, elements, header, elementData));
            for (int index = 0; index < count; ++index) {
                long item = BitConverter.ToInt64(elementData, index * 8);
                // Empty slots are skipped. An out-of-range pointer, or the same item appearing
                // twice across both containers, fails the whole layout.
                if (item == 0)
                    continue;
                if (item is < 0x10000 or >= 0x7fffffff0000 || !expectedItems.Add(item))
                    return false;
                positions.Add(new(key, index, item));
            }
        }
        // Every container is re-read after listing. Any change means the arrays moved or were
        // rewritten during the scan.
        foreach (var anchor in anchors) {
            if (!Pointer(expectedHost + anchor.Item1, out long observedContainer)
                || observedContainer != anchor.Item2
                || !Read(observedContainer, 40, out var observedHeader)
                || !observedHeader.SequenceEqual(anchor.Item4)
                || !Read(anchor.Item3, anchor.Item5.Length, out var observedElements)
                || !observedElements.SequenceEqual(anchor.Item5))
                return false;
        }
        // The root chain and the character are checked last as well, so a relog or world change
        // during the scan yields nothing.
        if (!Root(out long actualGame, out long actualRun, out long actualHost)
            || actualGame != expectedGame || actualRun != expectedRun
            || actualHost != expectedHost
            || !characterReader.TryRead(out current) || current != expected)
            return false;
        layout = new(positions);
        return true;
    }

    /// <summary>
    /// Confirms a cached item still sits at its address. Its type must be one of four known values,
    /// the template id at offset 12 and the slot mask at 44 must match, and a rebuilt reference
    /// must match when one was recorded. A second read of the 48-byte head rejects changes made
    /// during the check.
    /// </summary>
    public bool ValidateCachedItem(JdInventoryItem item) {
        if (!Read(item.RuntimeAddress, 48, out var data))
            return false;
        long type = BitConverter.ToInt64(data) - imageBase;
        if (type is not 0x10a1a28 and not 0x10a2a18 and not 0x10a48d0 and not 0x10a4a90)
            return false;
        string name;
        if (BitConverter.ToInt32(data, 12) != item.TemplateId
            || BitConverter.ToUInt32(data, 44) != item.SlotMask
            || (item.Reference.Length > 0
                && (!JdItemReference.TryRead(memory, item.RuntimeAddress, type, item.TemplateId, out name) || name != item.Reference)))
            return false;
        return Read(item.RuntimeAddress, 48, out var observed) && data.SequenceEqual(observed);
    }

    /// <summary>
    /// Uses the same before/after bracketing as TryReadLayout, but it also reads each item's
    /// metadata, name and reference. Items whose type word matches none of the known values are
    /// skipped instead of failing.
    /// </summary>
    public bool TryRead(JdCharacter expected,
                        out IReadOnlyList<JdInventoryItem> items) {
        items = [];
        if (!characterReader.TryRead(out var current) || current != expected) return false;
        if (!Root(out long expectedGame, out long expectedRun, out long expectedHost)) return false;
        List<JdInventoryItem> result = [];
        List<(long Member, long Container, long Elements, byte[] Header, byte[] Data)> containerAnchors = [];
        foreach (var (location, member) in new[] {
            ("Bag", 0x3340L), ("Equipped", 0x3348L)
        }) {
            if (!Pointer(expectedHost + member, out long container)
                || !Read(container, 40, out var header)
                || BitConverter.ToInt64(header) != imageBase + 0x109b0e8)
                return false;
            int count = BitConverter.ToInt32(header, 32);
            long elements = BitConverter.ToInt64(header, 24);
            if (count is < 0 or > 512 || !Read(elements, count * 8, out var elementData))
                return false;
            containerAnchors.Add((member, container, elements, header, elementData));
            for (int index = 0; index < count; ++index) {
                long item = BitConverter.ToInt64(elementData, index * 8);
                if (item == 0) continue;
                if (!Read(item, 8, out var type)) return false;
                long vtable = BitConverter.ToInt64(type);
                bool isSoulstone = vtable == imageBase + 0x10a2a18;
                bool isNewItem = vtable == imageBase + 0x10a48d0 || vtable == imageBase + 0x10a4a90
                    || isSoulstone;
                if (vtable != imageBase + 0x10a1a28 && !isNewItem) continue;
                // The size must cover the name pointer: 152 bytes for the older layout (pointer at
                // 144), 696 for the newer one (pointer at 688), and 708 for soulstones so offsets
                // 700 and 704 can be read.
                int size = isSoulstone ? 708 : isNewItem ? 696 : 152;
                if (!Read(item, size, out var meta)) return false;
                int metaId = BitConverter.ToInt32(meta, 12);
                uint metaSlotMask = BitConverter.ToUInt32(meta, 44);
                long nameAddress = BitConverter.ToInt64(meta, isNewItem ? 688 : 144);
                if (metaId <= 0 || nameAddress < 0x10000) return false;
                long address = nameAddress + (isNewItem ? 4 : 12);
                // A soulstone with a positive value at 700 and a non-negative id at 704 takes its
                // name from the game table instead. For example, id 5 looks up key 5 + 0x2f6 =
                // 763, and ids above 10000 fail.
                if (isSoulstone && BitConverter.ToInt32(meta, 700) > 0
                    && BitConverter.ToInt32(meta, 704) is >= 0) {
                    int soulstone = BitConverter.ToInt32(meta, 704);
                    if (soulstone > 10000
                        || !SoulstoneName(expectedGame, soulstone + 0x2f6, out address)) return false;
                }
                StringBuilder builder = new();
                bool terminated = false;
                // The name is UTF-16 and is read for at most 128 units. '\a' becomes a space, and
                // any other control character or U+FFFD fails the read, as does a missing
                // terminator or an empty name.
                for (int chars = 0; chars < 128; ++chars) {
                    if (!Read(address + chars * 2, 2, out var units)) return false;
                    char character = (char)BitConverter.ToUInt16(units);
                    if (character == '\0') { terminated = true; break; }
                    if (character == '\a') builder.Append(' ');
                    else {
                        if (char.IsControl(character) || character == '\uFFFD') return false;
                        builder.Append(character);
                    }
                }
                if (!terminated || builder.Length == 0) return false;
                // The metadata is re-read after the name so the name cannot belong to an item that
                // changed in the meantime.
                if (!Read(item, size, out var confirm)
                    || !meta.AsSpan().SequenceEqual(confirm)) return false;
                // Removes colour codes, e.g. "^ff0000Sword" becomes "Sword".
                string name = System.Text.RegularExpressions.Regex.Replace(
                    builder.ToString(), @"\^[0-9a-fA-F]{6}", "");
                // A failed reference read is not fatal: the item is kept with an empty reference.
                JdItemReference.TryRead(memory, item, vtable - imageBase, metaId, out var reference);
                result.Add(new(
                    location, index, metaId, metaSlotMask, name
                ) { RuntimeAddress = item, Reference = reference });
            }
        }
        foreach (var anchor in containerAnchors) {
            if (!Pointer(expectedHost + anchor.Member, out long observedContainer)
                || observedContainer != anchor.Container
                || !Read(anchor.Container, 40, out var observedHeader)
                || !anchor.Header.AsSpan().SequenceEqual(observedHeader)
                || !Read(anchor.Elements, anchor.Data.Length, out var observedElements)
                || !anchor.Data.AsSpan().SequenceEqual(observedElements))
                return false;
        }
        if (!Root(out long actualGame, out long actualRun, out long actualHost)
            || expectedGame != actualGame || expectedRun != actualRun
            || expectedHost != actualHost
            || !characterReader.TryRead(out current) || current != expected) return false;
        items = result;
        return true;
    }
}
