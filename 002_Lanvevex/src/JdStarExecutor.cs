using System.Diagnostics;

namespace Lanvevex;

/// <summary>
/// Applies one plan at a time and stops with an exception as soon as the character, window or stars
/// differ from what the last confirmed snapshot predicts.
/// </summary>
public sealed class JdStarExecutor
{
    private Process process;
    private JdCharacterReader characters;
    private JdStarReader reader;
    private JdConstellationReader metadata;
    private Func<bool> allowed;
    private bool running;
    public IReadOnlyList<JdStarItem> LastStars { get; private set; }
    public IReadOnlyList<JdStarSlot> LastSlots { get; private set; }
    public JdStarExecutor(Process process, JdCharacterReader characters, JdStarReader reader, JdConstellationReader metadata, Func<bool> allowed) { this.process = process; this.characters = characters; this.reader = reader; this.metadata = metadata; this.allowed = allowed; }
    private static string Ref(JdStarItem x) => JdStarPlanRules.Reference(x); private static int Key(JdStarItem x) => JdStarPlanRules.Key(x);
    /// <summary>
    /// Any check that fails means the client may now point at a different character, so the plan
    /// stops rather than acting on stale data.
    /// </summary>
    private void Guard(JdCharacter expected) { if (process.HasExited || !allowed() || !characters.TryRead(out var now) || now != expected) throw new InvalidOperationException("Plan stopped because the character or window changed."); }
    private async Task<IReadOnlyList<JdStarItem>> Snapshot(JdCharacter expected)
    { for (var i = 0; i < 15; i++) { Guard(expected); if (reader.TryRead(expected, out var stars) && metadata.TryRead(expected, out var slots) && slots.All(s => { var b = stars.Where(x => x.Location == "Active" && Key(x) == s.Key).ToArray(); return s.State == 2 == (b.Length == 1) && b.All(x => x.Essence.Grade == s.Grade); })) { LastStars = stars; LastSlots = slots; return stars; } await Task.Delay(50); } throw new InvalidOperationException("Stars changed. Plan stopped."); }
    private static Dictionary<int, string> Map(IReadOnlyList<JdStarItem> stars) => stars.Where(x => x.Location == "Active").ToDictionary(Key, Ref);
    /// <summary>
    /// Sorted so two bags holding the same references compare equal whatever their order.
    /// </summary>
    private static string Bag(IReadOnlyList<JdStarItem> stars) => string.Join("\n", stars.Where(x => x.Location == "Bag").Select(Ref).OrderBy(x => x, StringComparer.Ordinal));
    private static bool SameMap(Dictionary<int, string> a, Dictionary<int, string> b) => a.Count == b.Count && a.All(x => b.GetValueOrDefault(x.Key) == x.Value);
    /// <summary>
    /// Every removal needs its own empty bag slot, so this is checked for all of them before any
    /// move.
    /// </summary>
    public async Task<string> Apply(JdStarPlan plan)
    { if (running) throw new InvalidOperationException("A gear plan is already running."); running = true; try { if (!JdMainProfile.Matches(process.MainModule.FileName) || !characters.TryRead(out var character)) throw new InvalidOperationException("Waiting for stars."); var state = await Snapshot(character); var desired = JdStarPlanRules.Desired(plan, state, LastSlots); int[] remove = state.Where(x => x.Location == "Active" && desired[Key(x)] != Ref(x)).Select(Key).ToArray(); if (reader.EmptyBagSlots.Count < remove.Length) throw new InvalidOperationException("Not enough empty star bag slots."); int changed = 0; async Task Move(int key, bool removeStar)
            { var current = await Snapshot(character); if (!SameMap(Map(current), Map(state)) || Bag(current) != Bag(state)) throw new InvalidOperationException("Stars changed. Plan stopped."); var star = removeStar ? current.Single(x => x.Location == "Active" && Key(x) == key) : current.FirstOrDefault(x => x.Location == "Bag" && Ref(x) == desired[key]) ?? throw new InvalidOperationException("Not enough matching stars."); var target = removeStar ? reader.EmptyBagSlots.FirstOrDefault(-1) : reader.EmptyMapSlots.FirstOrDefault(-1); if (target < 0) throw new InvalidOperationException("Not enough empty star bag slots."); var expectedMap = Map(current); if (removeStar) expectedMap.Remove(key); else expectedMap[key] = Ref(star); var expectedBag = current.Where(x => x.Location == "Bag").Select(Ref).ToList(); if (removeStar) expectedBag.Add(Ref(star)); else expectedBag.Remove(Ref(star)); var expectedBagText = string.Join("\n", expectedBag.OrderBy(x => x, StringComparer.Ordinal)); Guard(character); var code = await JdStarNative.Swap(process.MainWindowHandle, new JdStarNative.Request { Pid = (uint)process.Id, Role = (uint)character.RoleId, SourceKind = removeStar ? 1 : 0, Source = star.Index, Target = target, TemplateId = star.TemplateId, SourcePointer = (ulong)star.RuntimeAddress, Constellation = 1 << key / 7, Slot = key % 7, Essence = star.Essence.Serialize() }); JdMainOverlay.Log($"pid={process.Id} star dispatch code={code} remove={removeStar} key={key} template={star.TemplateId}"); if (code != 2) throw new InvalidOperationException(string.Format(L.T("Star change stopped (code {0})."), code)); var deadline = DateTime.UtcNow.AddSeconds(5); while (DateTime.UtcNow < deadline) { await Task.Delay(100); var confirmed = await Snapshot(character); if (SameMap(Map(confirmed), expectedMap) && Bag(confirmed) == expectedBagText) { state = confirmed; changed++; JdMainOverlay.Log($"pid={process.Id} star confirmed key={key}"); return; } } throw new InvalidOperationException("Star change was not confirmed. Plan stopped."); }
            // Removals run before placements, so target slots are empty and displaced stars sit in
            // the bag ready to be placed.
            foreach (var key in remove) await Move(key, true);
            // Keys already holding the desired reference are skipped, and empty entries were
            // cleared by the removals.
            foreach (var x in desired.OrderBy(x => x.Key)) if (x.Value.Length > 0 && Map(state).GetValueOrDefault(x.Key) != x.Value) await Move(x.Key, false);
            if (!SameMap(Map(await Snapshot(character)), desired.Where(x => x.Value.Length > 0).ToDictionary(x => x.Key, x => x.Value))) throw new InvalidOperationException("Stars changed. Plan stopped.");
            return string.Format(L.T("Plan applied: {0} changes confirmed."), changed); } finally { running = false; } }
}
