/*
 * Sums star property values and collects skill ids over the 28 active slots, using either the
 * currently equipped stars or a plan that maps slots to item references. Plan references resolve
 * against a supplied map, or against one built from the items themselves and keyed by template and
 * identity properties. A planned slot whose reference is not found adds to MissingSlots instead of
 * contributing.
 */
using System.Text.Json.Serialization;
namespace Lanvevex;
public sealed record JdStarItem(string Location, int Index, int TemplateId, string Name, JdStarEssence Essence) {
    /// <summary>Re-readable owned address, excluded from durable snapshots.</summary>
    [JsonIgnore] public long RuntimeAddress { get; init; }
}
public sealed record JdStarSummary(Dictionary<int, float> Properties, int[] Skills, int MissingSlots) {
    public static JdStarSummary Build(IReadOnlyList<JdStarItem> items, IReadOnlyDictionary<int, string>? plan, IReadOnlyDictionary<string, JdStarItem>? references = null) {
        // When several items encode to the same reference, the first one wins.
        references ??= items.GroupBy(x => JdItemReference.Encode("Star", x.TemplateId, x.Essence.IdentityProperties())).ToDictionary(g => g.Key, g => g.First());
        var active = items.Where(x => x.Location == "Active").GroupBy(JdStarPlanRules.Key).ToDictionary(g => g.Key, g => g.First());
        var properties = new Dictionary<int, float>(); var skills = new HashSet<int>(); int missing = 0;
        for (int slot = 0; slot < 28; slot++) {
            JdStarItem? item = null;
            // A plan entry replaces the equipped item for that slot; an empty reference makes the
            // slot empty without counting it as missing.
            if (plan?.TryGetValue(slot, out var reference) == true) {
                if (reference.Length == 0) continue; if (!references.TryGetValue(reference, out item)) { missing++; continue; }
            } else active.TryGetValue(slot, out item);
            if (item is null) continue;
            var essence = item.Essence;
            // Non-finite values are skipped, and values sharing a property id add up, so 5 and 3
            // give 8.
            for (int i = 0; i < essence.PropertyCount; i++) { float value = essence.PropertyValue(i); if (float.IsFinite(value)) properties[essence.PropertyId(i)] = properties.GetValueOrDefault(essence.PropertyId(i)) + value; }
            if (essence.SkillId > 0) skills.Add(essence.SkillId);
        }
        // Skill ids are deduplicated and returned in ascending order.
        return new(properties, [.. skills.Order()], missing);
    }
}
