namespace Lanvevex;

public static class JdStarPlanRules
{
    public static string Reference(JdStarItem x) => JdItemReference.Encode("Star", x.TemplateId, x.Essence.IdentityProperties());
    /// <summary>
    /// Four constellations of seven slots give keys 0 to 27. Type 4 at slot 3 gives 2 * 7 + 3 = 17.
    /// </summary>
    public static int Key(JdStarItem x) => Array.IndexOf(new[] { 1, 2, 4, 8 }, x.Essence.ConstellationType) * 7 + x.Essence.Slot;
    public static Dictionary<int, string> Desired(JdStarPlan plan, IReadOnlyList<JdStarItem> stars, IReadOnlyList<JdStarSlot> slots)
    {
        if (plan.Slots.Count > 28 || slots.Count != 28) throw new InvalidOperationException("Invalid star plan.");
        // Starts from the current layout, so slots the plan leaves out keep their star. An empty
        // reference means the slot stays empty.
        var desired = Enumerable.Range(0, 28).ToDictionary(k => k, k => stars.Where(x => x.Location == "Active" && Key(x) == k).Select(Reference).SingleOrDefault() ?? "");
        // Supply counts bag and active stars together, so a star that is already active covers its
        // own slot.
        var supply = stars.GroupBy(Reference).ToDictionary(x => x.Key, x => x.ToArray());
        foreach (var (key, value) in plan.Slots)
        {
            var slot = slots.SingleOrDefault(x => x.Key == key);
            // A key with no matching slot gives null and is rejected as locked.
            if (slot?.Unlocked != true) throw new InvalidOperationException("Formation slot is locked.");
            desired[key] = value;
        }
        foreach (var needed in desired.Values.Where(x => x.Length > 0).GroupBy(x => x))
            if (!supply.TryGetValue(needed.Key, out var owned) || needed.Count() > owned.Length)
                throw new InvalidOperationException("Not enough matching stars.");
        var properties = new HashSet<(int, int, int)>();
        var skills = new HashSet<int>();
        foreach (var (key, reference) in desired)
        {
            if (reference.Length == 0) continue;
            // Only the first owned copy of each reference is checked against the slot.
            var star = supply[reference][0];
            var slot = slots.Single(x => x.Key == key);
            if (!slot.Unlocked || star.Essence.Identified != 1 || star.Essence.Grade != slot.Grade)
                throw new InvalidOperationException("Star does not match the slot requirements.");
            // Main properties of grade 2 or lower must be unique per constellation and grade. The
            // message numbers from 1, so key 17 reads constellation 3, slot 4.
            if (star.Essence.Grade <= 2 && !properties.Add((slot.Constellation, star.Essence.Grade, star.Essence.MainPropertyId)))
                throw new InvalidOperationException(string.Format(L.T("Duplicate star property in constellation {0}, slot {1}."), key / 7 + 1, key % 7 + 1));
            if (star.Essence.OriginSkillId > 0 && !skills.Add(star.Essence.OriginSkillId)) throw new InvalidOperationException("Duplicate star skill in the preset.");
        }
        return desired;
    }
}
