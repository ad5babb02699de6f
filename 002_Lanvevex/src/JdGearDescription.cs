/*
 * Builds a one-line summary of an inventory item from the JSON properties stored in the third
 * colon-separated part of its reference. Soulstones show their name plus the first soulstone line,
 * or the name alone if there is none. Equipment adds refine, imbue, seal, random-property and
 * mystic parts, all joined with " · ". Any other family, an invalid reference or malformed JSON
 * yields just the name.
 */
using System.Text.Json;
using static Lanvevex.JdItemAttributeCatalog;

namespace Lanvevex;

public static class JdGearDescription
{
    public static string Describe(JdInventoryItem item)
    {
        if (!JdItemReference.Valid(item.Reference)) return item.Name;
        try
        {
            // A split limit of 3 keeps any colons inside the JSON within the third part.
            var properties = JsonSerializer.Deserialize<JdItemReference.Properties>(item.Reference.Split(':', 3)[2]);
            var values = properties!.Values;
            // A missing key or an empty array reads as 0, so the checks below treat it as absent.
            int Value(string key) => values.TryGetValue(key, out var v) && v.Length > 0 ? v[0] : 0;
            var lines = new List<string> { item.Name };
            if (properties.Family == "Soulstone")
            {
                var soulstone = JdSoulstoneDescription.First(properties);
                return soulstone == null ? item.Name : $"{item.Name} · {soulstone}";
            }
            if (properties.Family != "Equipment")
                return item.Name;
            if (Value("RefineLevel") > 0) lines.Add(string.Format(L.T("Refine +{0}"), Value("RefineLevel")));
            if (Value("ImbueLevel") > 0) lines.Add(string.Format(L.T("Imbue +{0} (#{1})"), Value("ImbueLevel"), Value("ImbueStone")));
            // Checks Astrology0 to Astrology2; each counts only with exactly two values and a
            // positive first value (seal id, then level).
            for (var i = 0; i < 3; i++)
                if (values.TryGetValue($"Astrology{i}", out var sealed_) && sealed_.Length == 2 && sealed_[0] > 0)
                    lines.Add(string.Format(L.T("Seal #{0}, level {1}"), sealed_[0], sealed_[1]));
            {
                // The count is clamped to 0..6, so a negative or oversized count cannot read more
                // than six entries.
                var count = Math.Clamp(Value("RandomPropertyCount"), 0, 6);
                for (var i = 0; i < count; i++)
                    if (values.TryGetValue($"RandomPropertyValueBits{i}", out var bits) && bits.Length == 1 &&
                        BitConverter.Int32BitsToSingle(bits[0]) is var f && float.IsFinite(f))
                        lines.Add($"{Stat(Value($"RandomPropertyId{i}"))} +{Amount(Value($"RandomPropertyId{i}"), f)}");
            }
            if (values.TryGetValue("MysticProperties", out var mystic))
                for (var i = 0; i + 1 < Math.Min(mystic.Length, 6); i += 2)
                    if (mystic[i + 1] > 0)
                        lines.Add(string.Format(L.T("Mystic: {0}, grade {1}"), Stat(mystic[i]), mystic[i + 1]));
            return string.Join(" · ", lines);
        }
        catch (JsonException) { return item.Name; }
    }

    /// <summary>
    /// Ids in these ranges are shown as percentages. For example, id 12 with value 0.125 becomes
    /// OneDecimal(12.5) followed by "%". Other ids show the raw value.
    /// </summary>
    static string Amount(int id, float value) =>
        id is (>= 12 and <= 19) or (>= 21 and <= 25) or (>= 27 and <= 29) or (>= 31 and <= 33) or (>= 36 and <= 43)
        ? JdAttributeNumber.OneDecimal(value * 100) + "%" : JdAttributeNumber.OneDecimal(value);
    static string Stat(int id) => Name(id);
}
