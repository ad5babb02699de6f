/*
 * Plans which inventory items go into which equipment slots. Each item carries a location, an
 * index, a template id and a slot bit mask. Slot names map to bit positions, and Fits tests that
 * bit against the item's mask. The planning rules pick a Seal candidate, reduce item references to
 * a "location:index" form, and reject plans that put one item in two slots. The layout maps
 * runtime addresses back to inventory positions, so cached items can be relocated after they move.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace Lanvevex;

public static class JdGearPlanRules
{
    /// <summary>
    /// Ranks the item already equipped in the Seal slot first. Next come items not marked
    /// ineligible, where an unknown CanEquip ranks with eligible ones. Ties go to the lowest index,
    /// and the result is null when nothing fits.
    /// </summary>
    public static JdInventoryItem? SelectSealCopy(IEnumerable<JdInventoryItem> items, bool requireEligible = false)
        => items.Where(x => x.Fits("Seal") && (!requireEligible || x.CanEquip == true))
            .OrderByDescending(x => x.Location == "Equipped" && x.Index == JdInventoryItem.IndexFor("Seal"))
            .ThenBy(x => x.CanEquip == false ? 1 : 0)
            .ThenBy(x => x.Index)
            .FirstOrDefault();

    public static string? ItemLocation(string reference)
    {
        // A valid reference is returned unchanged. Otherwise a key such as "inv1:Bag:3:77" becomes
        // "Bag:3". The result is null unless there are exactly four parts, the location is Bag or
        // Equipped, the index is non-negative and the template is positive.
        if (JdItemReference.Valid(reference)) return reference;
        var parts = reference.Split(':');
        return parts.Length == 4 && parts[0] == "inv1"
            && (parts[1] == "Bag" || parts[1] == "Equipped")
            && int.TryParse(parts[2], out var index) && index >= 0
            && int.TryParse(parts[3], out var template) && template > 0
                ? parts[1] + ':' + index
                : null;
    }

    public static void RequireDistinctItems(IReadOnlyDictionary<string, string> equipment)
    {
        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (var source in equipment.Values)
        {
            var location = ItemLocation(source);
            // References that resolve to null are skipped, so they can never collide.
            if (location != null && !used.Add(location))
                throw new InvalidDataException("The same item cannot be assigned to two equipment slots.");
        }
    }

    public static bool UsedElsewhere(IReadOnlyDictionary<string, string> equipment, string slot, string reference)
    {
        var location = ItemLocation(reference);
        // Compares resolved locations rather than raw strings, so two differently written
        // references to one position count as the same item.
        return location != null && equipment.Any(x => x.Key != slot && ItemLocation(x.Value) == location);
    }
}

public sealed record JdInventoryPosition(string Location, int Index, long Address);

public sealed class JdInventoryLayout
{
    private readonly Dictionary<long, JdInventoryPosition> byAddress;
    private readonly Dictionary<(string Location, int Index), long> bySlot;

    public JdInventoryLayout(IEnumerable<JdInventoryPosition> slots)
    {
        var array = slots.ToArray();
        // ToDictionary throws if two positions share an address, or if two share a location/index
        // pair.
        byAddress = array.ToDictionary(p => p.Address);
        bySlot = array.ToDictionary(p => (p.Location, p.Index), p => p.Address);
    }

    /// <summary>
    /// Returns a copy moved to the item's current position, or null when the layout does not know
    /// its address.
    /// </summary>
    public JdInventoryItem? Locate(JdInventoryItem cached)
        => byAddress.TryGetValue(cached.RuntimeAddress, out var position)
            ? cached with { Location = position.Location, Index = position.Index }
            : null;

    /// <summary>
    /// Returns 0 when no slot exists at that position.
    /// </summary>
    public long At(string location, int index)
        => bySlot.GetValueOrDefault((location, index));

    public long Equipped(int index) => At("Equipped", index);
}

public sealed record JdInventoryItem(
    string Location,
    int Index,
    int TemplateId,
    uint SlotMask,
    string Name)
{
    /// <summary>
    /// Unknown slot names give -1.
    /// </summary>
    public static int IndexFor(string slot) => slot switch
    {
        "Essence" => 9, "Emblem" => 12, "Weapon" => 0, "Head" => 1, "Chest" => 2, "Feet" => 3,
        "Necklace" => 4, "Ring 1" => 5, "Ring 2" => 6, "Mask" => 7, "Esper" => 16,
        "Esper accessory 1" => 17, "Esper accessory 2" => 18, "Seal" => 21, "Chi" => 22,
        "Charm" => 14, "Trinket" => 20, "Belt" => 30, "Soulstone" => 23, "Transform Gem" => 8, _ => -1
    };

    public static uint MaskFor(string slot)
    {
        var index = IndexFor(slot);
        // For example, "Seal" gives 21 and the mask 1u << 21 = 0x200000. An unknown slot gives
        // mask 0, so Fits is false for it.
        return index < 0 ? 0 : 1u << index;
    }

    public bool Fits(string slot) => (SlotMask & MaskFor(slot)) != 0;

    [JsonIgnore]
    public long RuntimeAddress { get; init; }

    [JsonIgnore]
    public bool? CanEquip { get; init; }

    public string Reference { get; init; } = "";

    /// <summary>
    /// The key embeds the location and index, so it changes whenever the item moves.
    /// </summary>
    public string Key => $"inv1:{Location}:{Index}:{TemplateId}";
}
