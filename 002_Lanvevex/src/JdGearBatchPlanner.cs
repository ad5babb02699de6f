/*
 * Plans equipment exchanges in rounds and predicts their effect on the layout. Next walks the
 * selected equipped slots in ascending order and proposes one exchange per slot whose item is not
 * yet in place. Predict applies a round of exchanges to a layout and returns the expected result.
 * A caller alternates the two, feeding each predicted layout back into Next, until Next returns an
 * empty list.
 */
namespace Lanvevex;

public sealed record JdGearExchange(
    JdInventoryItem Source,
    int Target,
    long TargetAddress);

public static class JdGearBatchPlanner
{
    public static JdInventoryLayout Predict(
        JdInventoryLayout layout,
        IReadOnlyList<JdInventoryItem> inventory,
        IReadOnlyList<JdGearExchange> exchanges)
    {
        // Maps (location, index) to runtime address for each inventory item the layout can locate;
        // ToDictionary throws if two items resolve to the same position.
        var map = inventory
            .Select(layout.Locate)
            .Where(x => x != null)
            .ToDictionary(x => (x!.Location, x.Index), x => x!.RuntimeAddress);
        // An exchange is treated as a swap: the source position gets the target slot's address,
        // and the equipped slot gets the source item's address.
        foreach (var exchange in exchanges)
        {
            map[(exchange.Source.Location, exchange.Source.Index)] = exchange.TargetAddress;
            map[("Equipped", exchange.Target)] = exchange.Source.RuntimeAddress;
        }
        // Entries whose address is 0 are dropped, so moving an item into an empty slot leaves its
        // old position empty.
        return new JdInventoryLayout(map
            .Where(x => x.Value != 0)
            .Select(x => new JdInventoryPosition(x.Key.Location, x.Key.Index, x.Value)));
    }

    public static IReadOnlyList<JdGearExchange> Next(
        IReadOnlyDictionary<int, JdInventoryItem> selected,
        JdInventoryLayout layout)
    {
        // Two slots selecting the same runtime address would ask one item to be in two places.
        if (selected.Values.Select(x => x.RuntimeAddress).Distinct().Count() != selected.Count)
            throw new InvalidOperationException("The same item cannot be assigned to two equipment slots.");
        var touched = new HashSet<(string, int)>();
        var groups = new List<JdGearExchange>();
        foreach (var pair in selected.OrderBy(x => x.Key))
        {
            var current = layout.Locate(pair.Value)
                ?? throw new InvalidOperationException("Inventory changed. Plan stopped.");
            if (current.Location == "Equipped" && current.Index == pair.Key) continue;

            var source = (current.Location, current.Index);
            var target = ("Equipped", pair.Key);
            // A position already used in this round waits for a later round, after Predict has
            // updated the layout. For example, item A sits in equipped slot 2 and is selected for
            // slot 1, while item B is selected for slot 2: slot 1 is handled first and marks slot
            // 2 as touched, so B moves only in the next round.
            if (touched.Contains(source) || touched.Contains(target)) continue;
            touched.Add(source);
            touched.Add(target);
            // The target address is whatever the layout reports for the equipped slot, which
            // Predict later moves into the source position.
            groups.Add(new JdGearExchange(current, pair.Key, layout.Equipped(pair.Key)));
        }
        return groups;
    }
}
