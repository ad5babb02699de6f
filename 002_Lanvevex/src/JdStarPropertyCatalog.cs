/*
 * Loads 34 star property display formats from a localized text resource and turns a property id
 * and raw value into one display line. Parse collects quoted lines, takes the 34 starting at a
 * fixed index, and reads each into a name, a decimal count and an optional percent sign; any
 * mismatch gives an empty array. Both the startup load and Update fall back to the en-US resource
 * when the given text does not yield 34 formats. Update swaps the shared array and bumps Version
 * only when the formats actually differ, so callers can poll Version to notice new text.
 */
using System.Text.RegularExpressions;
namespace Lanvevex;
public static class JdStarPropertyCatalog {
    public sealed record PropertyFormat(string Name, int Decimals, bool Percent);
    static PropertyFormat[] formats = ReadFormats(JdAssistantCatalogResources.Read("item_desc.txt", System.Text.Encoding.Unicode, null));
    static int version = 1;
    static PropertyFormat[] ReadFormats(string text) {
        // When the parse is incomplete, the en-US resource is parsed instead, and that result is
        // returned even if it is also incomplete.
        var parsed = Parse(text); return parsed.Length == 34 ? parsed : Parse(JdAssistantCatalogResources.Read("item_desc.txt", System.Text.Encoding.Unicode, "en-US"));
    }
    public static int Version => System.Threading.Volatile.Read(ref version);
    public static PropertyFormat[] Parse(string text) {
        var fields = Regex.Matches(text, "(?m)^\\s*\"([^\"\\r\\n]*)\"").Select(m => m.Groups[1].Value).ToArray();
        // Fewer than 1004 quoted lines means the 34-line window starting at index 970 would be cut
        // short.
        if (fields.Length < 1004) return [];
        var result = new List<PropertyFormat>();
        foreach (var field in fields.Skip(970).Take(34)) {
            // Caret-prefixed six-hex-digit markers are stripped first, so "Attack +%.0f" gives
            // name Attack with 0 decimals and no percent, and "Rate +%.2f%%" gives 2 decimals with
            // percent.
            var match = Regex.Match(Regex.Replace(field, @"\^[0-9a-fA-F]{6}", ""), @"^(.*?)\s*\+%\.([02])f(%%)?$");
            if (!match.Success) return [];
            result.Add(new(match.Groups[1].Value.Trim(), int.Parse(match.Groups[2].Value), match.Groups[3].Success));
        }
        return [.. result];
    }
    public static void Update(string text) {
        var parsed = ReadFormats(text);
        if (parsed.Length == 34 && !System.MemoryExtensions.SequenceEqual<PropertyFormat>(parsed, formats)) {
            // The whole array is replaced in one write, so Format sees either the old set or the
            // new set and never a mix.
            System.Threading.Volatile.Write(ref formats, parsed); System.Threading.Interlocked.Increment(ref version);
        }
    }
    public static string Format(int id, float raw) {
        var format = System.Threading.Volatile.Read(ref formats);
        // Out-of-range ids, including every id while no formats are loaded, fall back to a generic
        // localized label.
        if (id is < 0 || id >= format.Length) return string.Format(L.T("Property {0}: {1}"), id, JdAttributeNumber.OneDecimal(raw));
        var item = format[id];
        // Ids below 12 show the truncated raw value; later ids are scaled to percent, so raw 0.125
        // becomes 12.5.
        float value = id < 12 ? MathF.Truncate(raw) : raw * 100f;
        string number = float.IsFinite(value) ? item.Decimals == 0 ? value.ToString("F0") : JdAttributeNumber.OneDecimal(value) : "?";
        return L.T(item.Name) + " +" + number + (item.Percent ? "%" : "");
    }
}
