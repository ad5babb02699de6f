/*
 * Reads a character's skill list out of another process's memory through IJdMemory, and pairs each
 * skill id with a display name loaded from a packed config archive. TryRead follows a fixed
 * pointer chain from the image base to a counted table of node pointers. It checks every node,
 * family pointer and level it touches, then re-reads all of them and the character, and accepts
 * the snapshot only if nothing changed in between. LoadNames builds the id-to-name dictionary that
 * TryRead takes as input. Skills whose id has no name are still checked but are left out of the
 * result.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;

namespace Lanvevex;

/// <summary>
/// Level defaults to 1 when it is not set; TryRead always sets it from memory, and a level of 0
/// makes Available false.
/// </summary>
public sealed record JdAvailableSkill(int Id, string Name)
{
    public int Level { get; init; } = 1;
    public bool Available => Level > 0;
}

public sealed class JdSkillReader
{
    private readonly IJdMemory memory;
    private readonly long imageBase;

    public JdSkillReader(IJdMemory memory, long imageBase)
    { this.memory = memory; this.imageBase = imageBase; }

    /// <summary>
    /// The buffer is allocated even on failure, so callers get a zero-filled array. Addresses below
    /// 0x10000, and ranges that would end at or past 0x7fffffff0000, are rejected before memory is
    /// asked to read.
    /// </summary>
    private bool Read(long address, int count, out byte[] bytes)
    {
        bytes = new byte[count];
        return address >= 0x10000 && address < 0x7fffffff0000 - count && memory.Read(address, bytes);
    }

    /// <summary>
    /// Succeeds only if the 8-byte read works and the pointer read lies in the same window, so a
    /// chain of Q calls stops at the first null or out-of-range pointer. On that failure, value
    /// keeps the number that was read.
    /// </summary>
    private bool Q(long address, out long value)
    {
        value = 0;
        if (!Read(address, 8, out var b)) return false;
        value = BitConverter.ToInt64(b);
        return value >= 0x10000 && value < 0x7fffffff0000;
    }

    public bool TryRead(JdCharacter character, IReadOnlyDictionary<int,string> names,
        out IReadOnlyList<JdAvailableSkill> skills)
    {
        // skills stays empty on every false return.
        skills = [];
        var characterReader = new JdCharacterReader(memory, imageBase);
        // The current character must equal the one passed in, both here and in the final check, so
        // a character change during the walk fails the read.
        if (!characterReader.TryRead(out var current) || current != character ||
            !Q(imageBase + 0x15fabf0, out var manager) || !Q(manager + 0x38, out var component) ||
            !Q(component + 0x60, out var array) || !Read(array + 0x3640, 16, out var before))
            return false;
        // The 16 header bytes hold the table pointer, then a 32-bit count at offset 8.
        long list = BitConverter.ToInt64(before);
        int count = BitConverter.ToInt32(before, 8);
        // 2048 also caps the pointer table at 16 KiB.
        if (count < 0 || count > 2048) return false;
        // An empty list counts as success with no skills, provided the character has not changed.
        if (count == 0)
            return characterReader.TryRead(out var after) && after == character;
        if (!Read(list, count * 8, out var table)) return false;

        var result = new List<JdAvailableSkill>();
        var ids = new HashSet<int>();
        var nodes = new List<(long Address, byte[] Bytes)>();
        var instances = new HashSet<long>();
        for (int i = 0; i < count; i++)
        {
            long node = BitConverter.ToInt64(table, i * 8);
            // Each node's first 8 bytes must equal one fixed image-relative value; any mismatch
            // aborts the whole read rather than skipping the node.
            if (!Read(node, 0x14, out var nodeBytes) || BitConverter.ToInt64(nodeBytes) != imageBase + 0x10885e0)
                return false;
            int id = BitConverter.ToInt32(nodeBytes, 0x10);
            // Ids must be in 1..100000 and unique; a repeated id makes ids.Add return false and
            // fails the read.
            if (id <= 0 || id > 100000 || !ids.Add(id)) return false;
            nodes.Add((node, nodeBytes));
            long parent = BitConverter.ToInt64(nodeBytes, 8);
            if (!Q(parent, out var family) || !Q(family + 0xb8, out var instance)) return false;
            // The 7-byte comparison runs once per distinct instance address, because instances.Add
            // returns false for addresses already seen.
            if (instances.Add(instance) &&
                (!Read(instance, 7, out var code) || !code.SequenceEqual(new byte[]{0x8b,0x81,0xa8,0,0,0,0xc3})))
                return false;
            if (!Read(parent + 0xa8, 4, out var levelBytes)) return false;
            int level = BitConverter.ToInt32(levelBytes);
            if (level < 0 || level > 1000) return false;
            // The level bytes are stored under their own address so the second pass rechecks them
            // too.
            nodes.Add((parent + 0xa8, levelBytes));
            if (names.TryGetValue(id, out var name))
                result.Add(new JdAvailableSkill(id, name) { Level = level });
        }
        // Second pass: every stored node and level is re-read and must match byte for byte.
        foreach (var item in nodes)
            if (!Read(item.Address, item.Bytes.Length, out var currentBytes) ||
                !currentBytes.SequenceEqual(item.Bytes)) return false;
        // The header and pointer table must also be unchanged and the character still the same, so
        // the result reflects one consistent state.
        if (!Read(array + 0x3640, 16, out var after2) || !after2.SequenceEqual(before) ||
            !Read(list, count * 8, out var after3) || !after3.SequenceEqual(table) ||
            !characterReader.TryRead(out var final) || final != character) return false;
        skills = result.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        return true;
    }

    /// <summary>
    /// Opens configs.pck beside the executable, exports configs/skillstr.txt (at most 32 MiB) and
    /// requires a UTF-16 little-endian byte-order mark.
    /// </summary>
    public static async Task<IReadOnlyDictionary<int,string>> LoadNames(string executable)
    {
        using var archive = new AngelicaArchive(Path.Combine(Path.GetDirectoryName(executable)!, "configs.pck"),
            "jd-reborn", 936, true, false);
        if (!archive.Entries.TryGetValue("configs/skillstr.txt", out var entry) || entry.Size > 32 * 1024 * 1024)
            throw new InvalidDataException("Skill names unavailable.");
        using var output = new MemoryStream();
        await archive.Export(entry, output, CancellationToken.None);
        var bytes = output.ToArray();
        if (bytes.Length < 2 || bytes[0] != 0xff || bytes[1] != 0xfe)
            throw new InvalidDataException("Unsupported skill-name encoding.");
        var text = Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        var result = new Dictionary<int,string>();
        foreach (Match match in Regex.Matches(text, "(?m)^\\s*(\\d+)\\s+\"([^\"\\r\\n]*)\""))
            if (int.TryParse(match.Groups[1].Value, out var raw) && raw > 0 && raw % 10 == 0)
            {
                // Removes every ^ followed by six hex digits before trimming.
                var name = Regex.Replace(match.Groups[2].Value, "\\^[0-9a-fA-F]{6}", "").Trim();
                // Names that are empty or longer than 128 characters are dropped.
                if (name.Length > 0 && name.Length <= 128) result[raw / 10] = name;
            }
        return result;
    }
}
