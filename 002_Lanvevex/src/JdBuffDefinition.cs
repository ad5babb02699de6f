namespace Lanvevex;
using System.Text.RegularExpressions;

/// <summary>
/// Immutable buff entry; as a record, equality compares all four values.
/// </summary>
public sealed record JdBuffDefinition(int Id, string Name, string Description, bool Essential);

/// <summary>
/// Buffs from buff_str.txt, lines `id "Name\rDescription"` in the form of the client's other
/// string tables (^rrggbb colour codes stripped, later lines overwrite earlier ones), marked
/// essential when essentialbuff.txt lists the id on a line of its own.
/// </summary>
public sealed class JdBuffCatalog(string buffs, string essential)
{
    public IReadOnlyDictionary<int, JdBuffDefinition> Entries { get; } = Parse(buffs, essential);

    static Dictionary<int, JdBuffDefinition> Parse(string buffs, string essential)
    {
        var marked = Regex.Matches(essential, @"(?m)^\s*(\d+)\s*$").Select(m => int.TryParse(m.Groups[1].Value, out var id) ? id : 0).ToHashSet();
        var result = new Dictionary<int, JdBuffDefinition>();
        foreach (Match match in Regex.Matches(buffs, "(?m)^\\s*(\\d+)\\s+\"([^\"\\r\\n]*)\""))
        {
            // Ids stay within the 1..65535 the settings file keeps for tracked buffs.
            if (!int.TryParse(match.Groups[1].Value, out var id) || id is <= 0 or > ushort.MaxValue) continue;
            var text = Regex.Replace(match.Groups[2].Value, "\\^[0-9a-fA-F]{6}", "").Split(@"\r", 2);
            if (text[0].Trim().Length == 0) continue;
            result[id] = new(id, text[0].Trim(), text.Length > 1 ? text[1].Replace(@"\r", "\n").Trim() : "", marked.Contains(id));
        }
        return result;
    }
}

/// <summary>
/// Tracked buff lists are shared as a JSON array of ids, e.g. [12,40]. An import replaces one list
/// whole and keeps to the limits the settings file holds: at most 2048 ids, each 1..65535.
/// </summary>
public static class JdBuffListShare
{
    public static void Apply(JdAssistantSettings settings, bool target, string json)
    {
        HashSet<int>? ids;
        try { ids = System.Text.Json.JsonSerializer.Deserialize<HashSet<int>>(json); }
        catch (System.Text.Json.JsonException) { ids = null; }
        if (ids is null || ids.Count > 2048 || ids.Any(id => id is <= 0 or > ushort.MaxValue)) throw new InvalidDataException("Invalid buff list file.");
        if (target) settings.TrackedTargetBuffIds = ids; else settings.TrackedBuffIds = ids;
    }

    public static string Export(IEnumerable<int> ids) => System.Text.Json.JsonSerializer.Serialize(ids.Order());
}
