using System.Text;
using System.Text.RegularExpressions;

namespace Lanvevex;

public static class JdSoulstoneDescription
{
    private static string[] names = Parse(JdAssistantCatalogResources.Read("item_desc.txt", Encoding.Unicode, null));
    public static string[] Parse(string text)
    {
        var all = Regex.Matches(text, "(?m)^\\s*\"([^\"\\r\\n]*)\"").Select(m => m.Groups[1].Value).ToArray();
        // With fewer than 733 quoted lines the result is empty, and First then falls back to
        // numbered attribute names.
        if (all.Length < 733) return [];
        return all.Skip(700).Take(33)
            .Select(s => Regex.Replace(s, "\\^[0-9a-fA-F]{6}", "").Trim()).ToArray();
    }

    public static void Update(string text)
    {
        var parsed = Parse(text);
        if (parsed.Length == 33) System.Threading.Volatile.Write(ref names, parsed);
    }

    /// <summary>
    /// Formats the first Property0 to Property7 entry that has four values and a positive id; ids
    /// above 33 return only a name. The value is p[1] × level, divided by 1000 for percent ids and
    /// ids 7 and 8, otherwise by 100. For example, id 10 with p[1] 25 and level 4 gives 0.1%.
    /// </summary>
    public static string? First(JdItemReference.Properties props)
    {
        if (props.Family != "Soulstone" || !props.Values.TryGetValue("Level", out var l) ||
            l.Length == 0 || l[0] < 0) return null;
        for (int i = 0; i < 8; i++)
            if (props.Values.TryGetValue("Property" + i, out var p) && p.Length == 4 && p[0] > 0)
            {
                int id = p[0];
                var current = System.Threading.Volatile.Read(ref names);
                var name = id <= current.Length ? L.T(current[id - 1]) : string.Format(L.T("Attribute #{0}"), id);
                if (id > 33) return name;
                bool percent = (id >= 28 && id <= 32) || (id >= 10 && (id <= 19 || id == 21));
                double value = p[1] * (double)l[0] / (percent || id == 7 || id == 8 ? 1000 : 100);
                return name + " +" + JdAttributeNumber.OneDecimal((float)value) + (percent ? "%" : "");
            }
        return null;
    }
}
