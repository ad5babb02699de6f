/*
 * Wraps a 112-byte record of 28 little-endian 32-bit words and exposes named fields and derived
 * values. TryDecode is the only way to create one. It checks the size, a property count of 0 to 3,
 * and that every per-level growth value of each counted property is a finite float. Each property
 * takes six words starting at word 9: an id, then five float growth values, one per level. For
 * three properties this ends at word 26, just before StackingValue at word 27.
 */
using System.Buffers.Binary;

namespace Lanvevex;

public sealed class JdStarEssence
{
    public const int SerializedSize = 112;
    private readonly int[] words;
    /// <summary>
    /// words always holds 28 entries from TryDecode, so Serialize fills all 112 bytes.
    /// </summary>
    private JdStarEssence(int[] words) { this.words = words; }
    public byte[] Serialize()
    {
        var bytes = new byte[SerializedSize];
        for (int i = 0; i < words.Length; i++)
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(i * 4, 4), words[i]);
        return bytes;
    }

    public int ConstellationType => words[0];
    public int Slot => words[1];
    public int Identified => words[2];
    public int Level => words[3];
    public int Parameter2 => words[4];
    public int Experience => words[5];
    public int ReplaceSkillId => words[6];
    public int SkillId => words[7];
    public int PropertyCount => words[8];
    public int StackingValue => words[27];
    /// <summary>
    /// With no skill, grade is PropertyCount − 1; for example, 2 properties give grade 1. Any skill
    /// gives grade 3.
    /// </summary>
    public int Grade => SkillId == 0 ? PropertyCount - 1 : 3;
    public int OriginSkillId => ReplaceSkillId != 0 && SkillId != 0 ? ReplaceSkillId : 0;
    /// <summary>
    /// Reads word 9 even when PropertyCount is 0.
    /// </summary>
    public int MainPropertyId => words[9];
    public bool ContentEquals(JdStarEssence other) => words.AsSpan().SequenceEqual(other.words);
    public int PropertyId(int index)
    {
        if (index < 0 || index >= PropertyCount) throw new ArgumentOutOfRangeException(nameof(index));
        return words[9 + index * 6];
    }
    public float PropertyValue(int index)
    {
        // Called only to check the index. A Level outside 0..5 gives NaN; Level 2, for example,
        // adds the floats at words 10+6i and 11+6i.
        PropertyId(index);
        if (Level < 0 || Level > 5) return float.NaN;
        float value = 0;
        for (int i = 0; i < Level; i++)
            value += BitConverter.Int32BitsToSingle(words[10 + index * 6 + i]);
        return value;
    }

    public static bool TryDecode(ReadOnlySpan<byte> data, out JdStarEssence? essence)
    {
        essence = null;
        if (data.Length != SerializedSize) return false;
        var words = new int[28];
        for (int i = 0; i < words.Length; i++)
            words[i] = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(i * 4, 4));
        if (words[8] is < 0 or > 3) return false;
        for (int i = 0; i < words[8]; i++)
            for (int level = 0; level < 5; level++)
                if (!float.IsFinite(BitConverter.Int32BitsToSingle(words[10 + i * 6 + level])))
                    return false;
        essence = new(words);
        return true;
    }
    /// <summary>
    /// Ordinal-sorted map of the identity fields plus each property's id and all five raw growth
    /// words; ConstellationType, Slot and Experience are left out.
    /// </summary>
    public SortedDictionary<string,int[]> IdentityProperties()
    {
        var result = new SortedDictionary<string,int[]>(StringComparer.Ordinal)
        {
            ["Identified"] = [Identified],
            ["Level"] = [Level],
            ["Parameter2"] = [Parameter2],
            ["ReplaceSkillId"] = [ReplaceSkillId],
            ["SkillId"] = [SkillId],
            ["PropertyCount"] = [PropertyCount],
            ["StackingValue"] = [StackingValue]
        };
        for (int i = 0; i < PropertyCount; i++)
        {
            result["PropertyId" + i] = [words[9 + i * 6]];
            result["PropertyGrowthBits" + i] = words.AsSpan(10 + i * 6, 5).ToArray();
        }
        return result;
    }
}
