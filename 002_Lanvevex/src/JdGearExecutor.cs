/*
 * Runs a saved gear plan against a live game process. It validates the plan, reads the character
 * and an inventory snapshot, resolves each saved item reference to exactly one item, and checks
 * equip requirements natively. It then dispatches equipment exchanges in batches planned by
 * JdGearBatchPlanner, followed by the optional pet effect, wardrobe stat and stat title changes.
 * EnsureActive is re-run between steps, and any mismatch or non-success code throws, which stops
 * the plan. The running flag makes a second Apply on the same instance fail while one is in
 * progress.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Lanvevex;

public sealed class JdGearExecutor
{
    readonly Process process;
    readonly JdCharacterReader reader;
    readonly JdInventoryReader inventoryReader;
    readonly Func<bool> isActive;
    /// <summary>
    /// Set for the whole of Apply and cleared in finally, even when a step throws.
    /// </summary>
    bool running;

    public JdGearExecutor(Process process, JdCharacterReader characterReader,
        JdInventoryReader inventoryReader, Func<bool> visible)
    {
        this.process = process;
        reader = characterReader;
        this.inventoryReader = inventoryReader;
        isActive = visible;
    }

    public IReadOnlyList<JdInventoryItem>? LastInventory { get; private set; }

    public async Task<string> Apply(JdGearPlan plan)
    {
        if (running) throw new InvalidOperationException("A gear plan is already running.");
        running = true;
        LastInventory = null;
        try
        {
            JdGearPlanRules.RequireDistinctItems(plan.Equipment);
            if (!Enum.IsDefined(plan.PetEffect))
                throw new InvalidOperationException("Invalid pet effect.");
            // The character read here is the identity every later EnsureActive call compares
            // against.
            if (!reader.TryRead(out var character)) throw new InvalidOperationException("Waiting for inventory.");
            EnsureActive(character);
            var executable = process.MainModule!.FileName!;
            // The profile check runs off the calling thread; EnsureActive is repeated after the
            // await because the window or character may have changed meanwhile.
            if (!await Task.Run(() => JdMainProfile.Matches(executable)))
                throw new InvalidOperationException("Waiting for inventory.");
            EnsureActive(character);
            // Each optional feature opens its own process memory handle only when the plan uses
            // it; the using declarations dispose them when Apply returns.
            using var petMemory = plan.PetEffect == JdPetEffect.NoChange ? null : new JdProcessMemory(process.Id);
            var petReader = petMemory == null ? null : new JdPetEffectReader(petMemory, process.MainModule!.BaseAddress.ToInt64());
            JdPetEffectState? originalPet = null;
            // The pet state is captured before any swap and later passed to
            // JdPetEffectExecutor.Apply.
            if (petReader != null && !petReader.TryRead(character, out originalPet))
                throw new InvalidOperationException("An active pet is required for this pet effect.");
            using var wardrobeMemory = plan.WardrobeStats.Count == 0 ? null : new JdProcessMemory(process.Id);
            JdWardrobeSnapshot? wardrobe = null;
            if (wardrobeMemory != null)
            {
                var wr = new JdWardrobeReader(wardrobeMemory, process.MainModule!.BaseAddress.ToInt64());
                // Every saved wardrobe (slot, id) pair must appear among the snapshot's choices.
                if (!await Task.Run(() => wr.TryRead(character, out wardrobe)) ||
                    plan.WardrobeStats.Any(x => !wardrobe!.Choices.Any(c => c.Slot == x.Key && c.Id == x.Value)))
                    throw new InvalidOperationException("Saved fashion unavailable - select again");
            }
            // This snapshot is the basis for all item lookups, the address cache and every Predict
            // call.
            var initial = await Snapshot(character);
            using var titleMemory = plan.StatTitleId.HasValue
                ? new JdProcessMemory(process.Id) : null;
            var titleReader = titleMemory == null ? null
                : new JdTitleReader(titleMemory, process.MainModule!.BaseAddress.ToInt64());
            JdTitleSnapshot? originalTitle = null;
            if (plan.StatTitleId is int titleId)
            {
                // Title ids outside 1..32767 fail before any memory read, and the saved title must
                // be among the character's current titles.
                if (titleId is <= 0 or > 32767 || !titleReader!.TryRead(character, out originalTitle) ||
                    !originalTitle.Titles.Any(x => x.Id == titleId))
                    throw new InvalidOperationException("Saved stat title unavailable - select again");
            }
            // Maps each "item2:" reference to a single item. Duplicate references resolve through
            // SelectSealCopy only when every copy fits "Seal"; otherwise they map to null and fail
            // the lookup below.
            var signatures = initial.Where(x => x.Reference.StartsWith("item2:", StringComparison.Ordinal))
                .GroupBy(x => x.Reference).ToDictionary(
                    group => group.Key,
                    group => group.Count() == 1 ? group.First()
                        : group.All(x => x.Fits("Seal")) ? JdGearPlanRules.SelectSealCopy(group, false) : null);
            // A template maps to an item only when exactly one item uses it.
            var templates = initial.GroupBy(x => x.TemplateId)
                .ToDictionary(group => group.Key, group => group.Count() == 1 ? group.First() : null);
            var selected = new Dictionary<int, JdInventoryItem>();
            foreach (var pair in plan.Equipment)
            {
                if (pair.Key == "Mask" || string.IsNullOrEmpty(pair.Value)) continue;
                var index = JdInventoryItem.IndexFor(pair.Key);
                // An "inv1:" selector becomes the full reference of the unique item with that
                // template. Without one, it stays unchanged and, since signatures holds only
                // "item2:" keys, it finds no candidate.
                var selector = pair.Value.StartsWith("inv1:", StringComparison.Ordinal)
                    ? templates.GetValueOrDefault(JdItemReference.Template(pair.Value))?.Reference ?? pair.Value
                    : pair.Value;
                var candidate = signatures.GetValueOrDefault(selector);
                // Fails on an unknown slot, an unresolved item, an item that does not fit the
                // slot, or a zero address.
                if (index < 0 || candidate == null || !candidate.Fits(pair.Key) || candidate.RuntimeAddress == 0)
                    throw new InvalidOperationException("Saved item unavailable - select again");
                // Add throws if two plan entries map to the same equipped index.
                selected.Add(index, candidate);
            }
            // The native check covers each distinct selected item once and returns a refreshed
            // inventory; null means the check itself failed.
            var inventory = selected.Count == 0 ? initial
                : await JdGearNative.Check(process, character, selected.Values.DistinctBy(x => x.Key).ToArray())
                    ?? throw new InvalidOperationException("Unable to check item requirements. Try again.");
            foreach (var pair in selected)
            {
                var candidate = inventory.Single(x => x.Key == pair.Value.Key);
                // Items already in their target slot skip the requirement check; all others need
                // CanEquip to be exactly true, so null also fails.
                if ((candidate.Location != "Equipped" || candidate.Index != pair.Key) && candidate.CanEquip != true)
                    throw new InvalidOperationException(string.Format(L.T("Cannot equip {0}: item requirements are not met."), candidate.Name));
            }
            // Keyed by runtime address so the item in a target slot can be found from
            // TargetAddress; duplicate addresses make ToDictionary throw.
            var cache = initial.ToDictionary(x => x.RuntimeAddress);
            var layout = Layout(character);
            var changed = 0;
            var swapClock = Stopwatch.StartNew();
            var groups = 0;
            // Each round plans from the predicted layout rather than a fresh memory read, sends
            // the whole round as one batch, then predicts the result.
            while (true)
            {
                var exchanges = JdGearBatchPlanner.Next(selected, layout);
                if (exchanges.Count == 0) break;
                // Each round places at least one selected slot, so needing more rounds than
                // selections means the layout is not converging.
                if (++groups > selected.Count) throw new InvalidOperationException("Inventory changed. Plan stopped.");
                var requests = new List<JdGearNative.Request>();
                foreach (var exchange in exchanges)
                {
                    EnsureActive(character);
                    var source = exchange.Source;
                    // Both the moving item and any item it displaces are re-validated against
                    // memory before a request is built.
                    if (!inventoryReader.ValidateCachedItem(source))
                        throw new InvalidOperationException("Inventory changed. Plan stopped.");
                    JdInventoryItem? replacedItem = null;
                    if (exchange.TargetAddress != 0)
                    {
                        if (!cache.TryGetValue(exchange.TargetAddress, out var cachedReplaced) ||
                            !inventoryReader.ValidateCachedItem(cachedReplaced))
                            throw new InvalidOperationException("Inventory changed. Plan stopped.");
                        replacedItem = layout.Locate(cachedReplaced)
                            ?? throw new InvalidOperationException("Inventory changed. Plan stopped.");
                    }
                    // In a move between equipped slots, the displaced item goes to the source slot
                    // and must allow it. For example, source index 4 requires bit 4 (value 16) of
                    // its SlotMask.
                    if (source.Location == "Equipped" && replacedItem != null &&
                        ((replacedItem.SlotMask >> source.Index) & 1) == 0)
                        throw new InvalidOperationException("Items cannot be exchanged between these slots.");
                    // SourceKind is 0 for the bag and 1 for any other location; the unchecked
                    // casts keep the address bit patterns as they are.
                    requests.Add(new JdGearNative.Request
                    {
                        Pid = (uint)process.Id,
                        Role = (uint)character.RoleId,
                        SourceKind = source.Location == "Bag" ? 0 : 1,
                        Source = source.Index,
                        Target = exchange.Target,
                        TemplateId = source.TemplateId,
                        SourcePointer = unchecked((ulong)source.RuntimeAddress),
                        TargetPointer = unchecked((ulong)exchange.TargetAddress)
                    });
                }
                var dispatchClock = Stopwatch.StartNew();
                var code = await JdGearNative.SwapBatch(process.MainWindowHandle, requests.ToArray());
                JdMainOverlay.Log($"pid={process.Id} gear batch group={groups} commands={requests.Count} " +
                    $"code={code} dispatchMs={dispatchClock.Elapsed.TotalMilliseconds:F1}");
                // Only code 2 counts as success. Any other code stops the plan, as the wardrobe
                // and title steps do.
                if (code != 2) throw new InvalidOperationException(string.Format(L.T("Gear swap stopped (code {0})."), code));
                // Prediction starts from the initial snapshot, not the refreshed inventory from
                // the requirement check.
                layout = JdGearBatchPlanner.Predict(layout, initial, exchanges);
                changed += requests.Count;
            }
            JdMainOverlay.Log($"pid={process.Id} gear batches={groups} commands={changed} " +
                $"swapMs={swapClock.Elapsed.TotalMilliseconds:F1}");
            // The pet step reports whether it changed anything, and a change counts as one more
            // command.
            if (petReader != null && await JdPetEffectExecutor.Apply(
                process, character, petReader, plan.PetEffect, originalPet!,
                () => EnsureActive(character), false))
                changed++;
            if (wardrobe != null)
            {
                EnsureActive(character);
                // The wardrobe request uses SourceKind 6, takes keys 0, 1 and 2 of WardrobeStats
                // as Source, Target and TemplateId (0 when missing), and passes the dialog address
                // as the pointer.
                var code = await JdGearNative.Swap(process.MainWindowHandle, new JdGearNative.Request
                {
                    Pid = (uint)process.Id, Role = (uint)character.RoleId, SourceKind = 6,
                    Source = plan.WardrobeStats.GetValueOrDefault(0), Target = plan.WardrobeStats.GetValueOrDefault(1),
                    TemplateId = plan.WardrobeStats.GetValueOrDefault(2), SourcePointer = unchecked((ulong)wardrobe.Dialog)
                });
                if (code != 2) throw new InvalidOperationException(string.Format(L.T("Wardrobe stat change stopped (code {0})."), code));
            }
            if (plan.StatTitleId is int desiredTitle)
            {
                EnsureActive(character);
                // The titles are re-read; if the cosmetic or stat title differs from the first
                // read, or the desired title is gone, something else changed them.
                if (!titleReader!.TryRead(character, out var currentTitle) ||
                    currentTitle.CosmeticId != originalTitle!.CosmeticId ||
                    currentTitle.CurrentStatId != originalTitle.CurrentStatId ||
                    !currentTitle.Titles.Any(x => x.Id == desiredTitle))
                    throw new InvalidOperationException("Titles changed. Plan stopped.");
                // No request is sent when the desired stat title is already active.
                if (currentTitle.CurrentStatId != desiredTitle)
                {
                    var code = await JdGearNative.Swap(process.MainWindowHandle, new JdGearNative.Request
                    {
                        Pid = (uint)process.Id, Role = (uint)character.RoleId, SourceKind = 3,
                        Source = currentTitle.CurrentStatId, Target = desiredTitle,
                        TemplateId = currentTitle.CosmeticId
                    });
                    if (code != 2) throw new InvalidOperationException(string.Format(L.T("Stat title change stopped (code {0})."), code));
                    changed++;
                    JdMainOverlay.Log($"pid={process.Id} stat title requested id={desiredTitle}");
                }
            }
            // The message says "initiated" because a code of 2 only confirms that each request was
            // accepted.
            return L.T("Gear swap initiated.");
        }
        finally { running = false; }
    }

    void EnsureActive(JdCharacter character)
    {
        // Fails if the window is not active, the process has exited, the character cannot be read,
        // or it differs from the one the plan started with.
        if (!isActive() || process.HasExited || !reader.TryRead(out var current) || current != character)
            throw new InvalidOperationException("Plan stopped because the character or window changed.");
    }

    JdInventoryLayout Layout(JdCharacter character)
    {
        EnsureActive(character);
        // Reads a fresh layout from memory; it is used only to seed the first planning round.
        return inventoryReader.TryReadLayout(character, out var layout)
            ? layout : throw new InvalidOperationException("Inventory changed. Plan stopped.");
    }

    async Task<IReadOnlyList<JdInventoryItem>> Snapshot(JdCharacter character)
    {
        EnsureActive(character);
        // The inventory read runs off the calling thread and is bracketed by EnsureActive checks,
        // so a snapshot taken across a character change is rejected.
        var items = await Task.Run(() =>
            inventoryReader.TryRead(character, out var value) ? value : null);
        EnsureActive(character);
        return items ?? throw new InvalidOperationException("Inventory changed. Plan stopped.");
    }
}
