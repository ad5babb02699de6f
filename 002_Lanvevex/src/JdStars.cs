/*
 * Reads the four constellations of seven star slots each from game memory for a known character.
 * TryRead checks the character, follows a pointer chain to a window object, and finds the
 * "Win_StarMapMain" record in a hash table by hashing the name. It then decodes an 88-byte scheme
 * block into 28 slots. Every read is recorded by ReadRange, and at the end all recorded ranges and
 * the character are read again. A result is therefore returned only if nothing changed during the
 * walk; any mismatch or bad value gives false and an empty list.
 */
namespace Lanvevex;

public sealed record JdStarSlot(
    int Constellation,
    int Index,
    int Grade,
    int State,
    bool ConstellationUnlocked)
{
    /// <summary>
    /// Constellations 1, 2, 4 and 8 map to positions 0 to 3, times 7, plus the star index:
    /// constellation 4, index 3 gives 2 * 7 + 3 = 17.
    /// </summary>
    public int Key => Array.IndexOf(new[] { 1, 2, 4, 8 }, Constellation) * 7 + Index;
    public bool Unlocked =>
        ConstellationUnlocked && State is 1 or 2;
}

public sealed class JdConstellationReader(IJdMemory memory, long imageBase)
{
    public bool TryRead(JdCharacter expected, out IReadOnlyList<JdStarSlot> slots)
    {
        slots = [];
        var checks = new List<(long Address, byte[] Bytes)>();
        var identity = new JdCharacterReader(memory, imageBase);
        try
        {
            if (!identity.TryRead(out var first) || first != expected)
                return false;

            // Exact user-interface route observed for the constellation window.
            var global = ReadPointer(imageBase + 0x15FABF0);
            var application = ReadPointer(global + 0x38);
            var window = ReadPointer(ReadPointer(application + 0x08) + 0x10);
            if (ReadPointer(window) != imageBase + 0x10AA428)
                return false;

            const string name = "Win_StarMapMain";
            // A 31-multiplier string hash that wraps in uint arithmetic; it has to match the
            // table's own hashing for the bucket lookup to work.
            uint hash = 0;
            foreach (var c in name)
                hash = hash * 31 + c;
            // In the table header, the bucket array pointer sits at byte 16 and the bucket count
            // at byte 40.
            var index = ReadRange(window + 0x3F0, 48);
            var count = BitConverter.ToInt64(index, 40);
            var bucket = BitConverter.ToInt64(index, 16);
            if (count is < 1 or > 100000)
                return false;

            var record = ReadPointer(bucket + (long)(hash % (ulong)count) * 8);
            long onlyInstance = 0;
            var seenRecords = new HashSet<long>();
            // The chain walk stops after 128 records, and a record seen twice ends it with false.
            for (var recordCount = 0; recordCount < 128 && record != 0; recordCount++)
            {
                if (!seenRecords.Add(record)) return false;
                // Record layout: next pointer at 0, instance pointer at 16, key string pointer at
                // 24.
                var bytes = ReadRange(record, 32);
                var key = BitConverter.ToInt64(bytes, 24);
                // The terminator must match too, so a longer name with this prefix is rejected.
                if (System.Text.Encoding.ASCII.GetString(ReadRange(key, name.Length + 1)) is name + "\0")
                {
                    onlyInstance = BitConverter.ToInt64(bytes, 16);
                    break;
                }
                record = BitConverter.ToInt64(bytes);
            }
            if (onlyInstance == 0 || ReadPointer(onlyInstance) != imageBase + 0x1141F18)
                return false;

            // 13 bytes: an int bitmask of unlocked constellations, a byte that must be 4, then the
            // scheme pointer at byte 5.
            var starSystem = ReadRange(onlyInstance + 0x358, 13);
            var schemes = BitConverter.ToInt32(starSystem);
            if (schemes is < 0 or > 15 || starSystem[4] != 4) return false;
            var scheme = ReadRange(BitConverter.ToInt64(starSystem, 5), 88);
            var result = new List<JdStarSlot>();
            var constellations = new HashSet<int>();

            // The scheme container holds four 22-byte entries. Each entry
            // has an ordered constellation ID followed by seven star states.
            for (var i = 0; i < 4; i++)
            {
                var off = i * 22;
                var constellation = BitConverter.ToInt32(scheme, off);
                // Each entry must hold one of 1, 2, 4 or 8, and no ID may appear twice.
                if (constellation is not (1 or 2 or 4 or 8) ||
                    !constellations.Add(constellation))
                    return false;

                for (var star = 0; star < 7; star++)
                {
                    // After the ID, each star takes two bytes starting at offset 8: grade first,
                    // then state.
                    var grade = scheme[off + 8 + star * 2];
                    var state = scheme[off + 9 + star * 2];
                    // Valid rows use grades 0-3 and states 0-2; reject
                    // impossible decoys.
                    if (grade > 3 || state > 2)
                        return false;

                    result.Add(new JdStarSlot(
                        constellation,
                        star,
                        grade,
                        state,
                        (schemes & constellation) != 0));
                }
            }

            // The first read of each range is compared with a fresh read here; these reads go
            // straight to memory and are not recorded again.
            foreach (var (address, bytes) in checks)
            {
                var actual = new byte[bytes.Length];
                if (!memory.Read(address, actual) ||
                    !bytes.AsSpan().SequenceEqual(actual))
                    return false;
            }
            // The character is checked again so that a character switch during the read fails.
            if (!identity.TryRead(out var second) || second != expected)
                return false;

            slots = result;
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }

        // Rejects low addresses, counts outside 0 to 4096, and ranges that would end past
        // 0x7FFFFFFF0000; the thrown exception becomes false in TryRead.
        byte[] ReadRange(long address, int count)
        {
            // Every dereferenced address must also be a valid high user-mode
            // range; address+count alone would overflow for a hostile value.
            if (address < 0x10000 || count is < 0 or > 4096 ||
                address > 0x7FFFFFFF0000 - count)
                throw new InvalidOperationException();
            var result = new byte[count];
            if (!memory.Read(address, result))
                throw new InvalidOperationException();
            checks.Add((address, result));
            return result;
        }

        long ReadPointer(long address) => BitConverter.ToInt64(ReadRange(address, 8));
    }
}
