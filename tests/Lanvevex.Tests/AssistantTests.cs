using System.Text;
using Lanvevex;
using Xunit;

public class AssistantTests : IDisposable
{
    /// <summary>
    /// Each test gets its own instance and so a fresh directory, which Dispose removes with
    /// everything the stores wrote into it.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("lanvevex-assistant-").FullName;
    public void Dispose() => Directory.Delete(root, true);

    /// <summary>Game memory: blocks written at fixed addresses; a read must fall inside one block.</summary>
    internal sealed class GameMemory : IJdMemory
    {
        /// <summary>
        /// Keyed by start address; writing again at the same address replaces that block.
        /// </summary>
        readonly Dictionary<long, byte[]> blocks = [];
        public void Write(long address, byte[] bytes) => blocks[address] = bytes;
        public void Pointer(long address, long value) => Write(address, BitConverter.GetBytes(value));
        public void Int(long address, int value) => Write(address, BitConverter.GetBytes(value));
        public bool Read(long address, byte[] buffer)
        {
            // For a 10-byte block, a 4-byte read at offset 6 succeeds and at offset 7 fails, even
            // if another block follows.
            foreach (var (start, bytes) in blocks)
                if (address >= start && address + buffer.Length <= start + bytes.Length)
                {
                    Array.Copy(bytes, address - start, buffer, 0, buffer.Length);
                    return true;
                }
            return false;
        }
    }

    internal const long Image = 0x140000000, Context = 0x200000, Player = 0x300000, Core = 0x400000, Text = 0x500000;

    /// <summary>The character chain JdCharacterReader follows from the image's root pointer.</summary>
    internal static GameMemory InGame(int roleId, string name)
    {
        var memory = new GameMemory();
        // Chain: root pointer to Context, Context + 0x38 to Player, Player + 0x60 to Core, Core +
        // 0x1220 to the name.
        memory.Pointer(Image + JdMainProfile.GamePointerRva, Context);
        memory.Pointer(Context + 0x38, Player);
        memory.Pointer(Player, Image + 0x1076298);
        memory.Pointer(Player + 0x60, Core);
        // With this set to 1 instead, the reader refuses the player as not the local character.
        memory.Int(Player + 0x178, 2);
        memory.Pointer(Core, Image + 0x1090928);
        memory.Int(Core + 0x540, roleId);
        memory.Pointer(Core + 0x1220, Text);
        // Encoding.Unicode is UTF-16LE: "Ann" plus the terminator makes an 8-byte block, all a
        // name read can use.
        memory.Write(Text, Encoding.Unicode.GetBytes(name + "\0"));
        return memory;
    }

    static JdGearPlan GearPlan(string name, JdPlanHotkey? hotkey) => new() { Name = name, Hotkey = hotkey };

    [Fact]
    public void ACharacterReadFromTheGameBindsToItsStoredProfileAlsoAcrossServers()
    {
        var memory = InGame(4711, "Ann");
        Assert.True(new JdCharacterReader(memory, Image).TryRead(out var home));
        Assert.Equal(new JdCharacter(4711, "Ann"), home);
        var saved = new JdAssistantSettings { RoleId = 4711 };
        saved.Plans.Add(GearPlan("PvP", new(112, 1)));
        new JdAssistantStore(root, 4711).Save(saved);

        var resolver = new JdAssistantProfileResolver(root);
        Assert.Equal(4711, resolver.Resolve(new(9, home!.RoleId, 12, 12, false), home.Name));
        // The same account on another server, with its home zone in brackets, uses the home profile.
        memory = InGame(8800, "Ann[12]");
        Assert.True(new JdCharacterReader(memory, Image).TryRead(out var cross));
        // Both sessions share the first and fourth values, 9 and 12; the cross session differs in
        // the third value and the flag.
        var crossSession = new JdSessionIdentity(9, cross!.RoleId, 50, 12, true);
        // Resolving maps role id 8800 to the home profile 4711 and stores that link under root.
        var profile = resolver.Resolve(crossSession, cross.Name);
        Assert.Equal("PvP", new JdAssistantStore(root, profile).Load().Plans.Single().Name);
        // The link it wrote serves a later overlay that never saw the home login.
        Assert.Equal(4711, new JdAssistantProfileResolver(root).Resolve(crossSession, cross.Name));

        // A player object that is not the local character is refused.
        memory.Int(Player + 0x178, 1);
        Assert.False(new JdCharacterReader(memory, Image).TryRead(out _));
    }

    [Fact]
    public void StoreSavesReloadsAndRefusesAStaleRevision()
    {
        var store = new JdAssistantStore(root, 7);
        var first = store.Load();
        first.Plans.Add(GearPlan("PvE", new(113, 4)));
        first.CardPlans.Add(new JdCardPlan { Name = "Cards", Hotkey = new(114, 0), Slots = { [0] = "card1:Bag:5:1200", [1] = "" } });
        store.Save(first);
        // Save advances the revision on the object passed in, from 0 on a fresh load to 1.
        Assert.Equal(1, first.Revision);

        var second = store.Load();
        Assert.Equal(new JdPlanHotkey(113, 4), second.Plans.Single().Hotkey);
        Assert.Equal("card1:Bag:5:1200", second.CardPlans.Single().Slots[0]);
        second.Opacity = .8;
        store.Save(second);
        // The first copy still holds revision 1 while the file is at 2.
        first.Opacity = .7;
        // The stale save throws and leaves the file as the second save wrote it.
        Assert.Throws<IOException>(() => store.Save(first));
        Assert.Equal(.8, store.Load().Opacity);
    }

    [Fact]
    public void ExportAndImportCarryPlansAndHotkeysButNotTheReservedEnd()
    {
        var source = new JdAssistantSettings { RoleId = 7, FocusHotkey = new(70, 1) };
        source.Plans.Add(GearPlan("PvP", new(112, 1)));
        source.Plans.Add(new JdGearPlan { Name = "Dash", TriggerSkillId = 321, TriggerSkillName = "Dash" });
        source.StarPlans.Add(new JdStarPlan { Name = "Stars", Hotkey = new(5, 0) });
        var text = JdAssistantStore.Export(source);

        var imported = JdAssistantStore.Import(text, 8, 0);
        Assert.Equal(8, imported.RoleId);
        Assert.Equal(new JdPlanHotkey(112, 1), imported.Plans[0].Hotkey);
        Assert.Equal(321, imported.Plans[1].TriggerSkillId);
        Assert.Equal(new JdPlanHotkey(5, 0), imported.StarPlans.Single().Hotkey);
        Assert.Equal(new JdPlanHotkey(70, 1), imported.FocusHotkey);
        var store = new JdAssistantStore(root, 8);
        store.Save(imported);
        Assert.Equal("Stars", store.Load().StarPlans.Single().Name);

        // End on a preset is dropped on import, and the preset then needs a hotkey before saving.
        var withEnd = JdAssistantStore.Import(text.Replace("\"Key\": 5", "\"Key\": 35"), 8, imported.Revision);
        Assert.Null(withEnd.StarPlans.Single().Hotkey);
        var error = Assert.Throws<InvalidDataException>(() => store.Save(withEnd));
        // The exception carries its format arguments in Data; the first is the preset name.
        Assert.Equal("Stars", ((object[])error.Data["Arguments"]!)[0]);
    }

    [Fact]
    public void ConflictingAndReservedHotkeysAreRefused()
    {
        var store = new JdAssistantStore(root, 7);
        var settings = new JdAssistantSettings { RoleId = 7 };
        settings.Plans.Add(GearPlan("PvP", new(112, 1)));
        settings.CardPlans.Add(new JdCardPlan { Name = "Cards", Hotkey = new(112, 1) });
        var conflict = Assert.Throws<InvalidDataException>(() => store.Save(settings));
        // Modifier 1 renders as Ctrl, so (112, 1) reads Ctrl+F1.
        Assert.Equal("Hotkey Ctrl+F1 is already assigned to \"PvP\".", conflict.Message);

        // Plain F1 no longer clashes with Ctrl+F1, since the modifier is part of the hotkey.
        settings.CardPlans.Single().Hotkey = new(112, 0);
        // Key 35 is refused here too, not only on presets.
        settings.TargetCycleHotkey = new(35, 0);
        Assert.Throws<InvalidDataException>(() => store.Save(settings));
        // Now clashes with the card preset's plain F1.
        settings.TargetCycleHotkey = new(112, 0);
        Assert.Throws<InvalidDataException>(() => store.Save(settings));
        Assert.Throws<InvalidDataException>(() => new JdPlanHotkey(112, 16).Validate());
        // None of the refused saves wrote a file.
        Assert.False(File.Exists(Path.Combine(root, "jd-main-2209", "7.json")));
    }

    static JdInventoryItem Item(string location, int index, long address, string slot) =>
        new(location, index, 1000 + index, JdInventoryItem.MaskFor(slot), slot) { RuntimeAddress = address };

    [Fact]
    public void GearBatchesPlaceEveryItemAndDeferCrossedSwaps()
    {
        // A weapon waits in bag slot 3; the two rings are crossed between their slots.
        var weapon = Item("Bag", 3, 0x1000, "Weapon");
        // Both rings fit either ring slot, and each sits where the other is wanted.
        var ringA = Item("Equipped", 6, 0x2000, "Ring 1") with { SlotMask = JdInventoryItem.MaskFor("Ring 1") | JdInventoryItem.MaskFor("Ring 2") };
        var ringB = Item("Equipped", 5, 0x3000, "Ring 2") with { SlotMask = ringA.SlotMask };
        var old = Item("Equipped", 0, 0x4000, "Weapon");
        IReadOnlyList<JdInventoryItem> inventory = [weapon, ringA, ringB, old];
        var layout = new JdInventoryLayout(inventory.Select(x => new JdInventoryPosition(x.Location, x.Index, x.RuntimeAddress)));
        // Keyed by target slot: weapon to 0, ringA to 5, ringB to 6.
        var selected = new Dictionary<int, JdInventoryItem> { [0] = weapon, [5] = ringA, [6] = ringB };

        var first = JdGearBatchPlanner.Next(selected, layout);
        // Slot 6 gets no move in this batch: the swap at 5 already puts ringB there.
        Assert.Equal([(0, 0x4000L), (5, 0x3000L)], first.Select(x => (x.Target, x.TargetAddress)));
        // The ring swap moves both rings, so nothing is left for a second batch.
        layout = JdGearBatchPlanner.Predict(layout, inventory, first);
        Assert.Empty(JdGearBatchPlanner.Next(selected, layout));
        // The old weapon takes the bag slot the new one left.
        Assert.Equal(0x4000, layout.At("Bag", 3));

        selected[7] = weapon;
        // One item selected for two slots is refused.
        Assert.Throws<InvalidOperationException>(() => JdGearBatchPlanner.Next(selected, layout));
    }

    static JdStarItem Star(string location, int index, int type, int slot, int mainProperty)
    {
        var words = new int[28];
        // Unset words stay zero; only the first SerializedSize bytes are copied, and TryDecode
        // must accept them.
        words[0] = type; words[1] = slot; words[2] = 1; words[3] = 1; words[8] = 2; words[9] = mainProperty; words[15] = mainProperty + 1;
        var bytes = new byte[JdStarEssence.SerializedSize];
        Buffer.BlockCopy(words, 0, bytes, 0, bytes.Length);
        Assert.True(JdStarEssence.TryDecode(bytes, out var essence));
        return new(location, index, 500 + mainProperty, "Star", essence!);
    }

    [Fact]
    public void StarPlanKeepsUnplannedSlotsAndRefusesLockedOrMissingStars()
    {
        // Grade 1 everywhere; the last slot of the first constellation is still locked.
        var slots = new[] { 1, 2, 4, 8 }.SelectMany(type => Enumerable.Range(0, 7)
            .Select(index => new JdStarSlot(type, index, 1, type == 1 && index == 6 ? 0 : 1, true))).ToArray();
        var active = Star("Active", 0, 1, 0, 3);
        var bag = Star("Bag", 4, 0, 0, 7);
        IReadOnlyList<JdStarItem> stars = [active, bag];
        var plan = new JdStarPlan { Slots = { [1] = JdStarPlanRules.Reference(bag) } };

        var desired = JdStarPlanRules.Desired(plan, stars, slots);
        // The unplanned slot 0 keeps the star already active there.
        Assert.Equal(JdStarPlanRules.Reference(active), desired[0]);
        Assert.Equal(JdStarPlanRules.Reference(bag), desired[1]);
        // 28 slots minus the two filled leaves 26 empty, the locked slot among them.
        Assert.Equal(26, desired.Values.Count(x => x.Length == 0));

        // Naming a locked slot at all, even to leave it empty, is refused.
        plan.Slots[6] = "";
        Assert.Equal("Formation slot is locked.", Assert.Throws<InvalidOperationException>(() => JdStarPlanRules.Desired(plan, stars, slots)).Message);
        plan.Slots.Remove(6);
        // The only bag star is already taken by slot 1, so a second reference finds none.
        plan.Slots[8] = JdStarPlanRules.Reference(bag);
        Assert.Equal("Not enough matching stars.", Assert.Throws<InvalidOperationException>(() => JdStarPlanRules.Desired(plan, stars, slots)).Message);
    }

    [Fact]
    public void OverlayShowsOnEndOnlyForASteadyCharacterInFront()
    {
        var gate = new JdOverlayGate();
        var ann = new JdCharacter(4711, "Ann");
        Assert.False(gate.Step(ann, true, false));
        // End on the second sighting is too early and is not remembered.
        Assert.False(gate.Step(ann, true, true));
        Assert.False(gate.Step(ann, true, false));
        // End counts here on the fourth consecutive sighting, pressed after a release.
        Assert.True(gate.Step(ann, true, true));
        // Holding End does not toggle again; leaving the game hides without forgetting.
        Assert.True(gate.Step(ann, true, true));
        Assert.False(gate.Step(ann, false, false));
        // Coming back shows it again without End.
        Assert.True(gate.Step(ann, true, false));
        // A fresh press of End hides it.
        Assert.False(gate.Step(ann, true, true));
        Assert.False(gate.Step(ann, true, false));
        Assert.True(gate.Step(ann, true, true));
        // The close button hides it until End is pressed again.
        gate.Close();
        Assert.False(gate.Step(ann, true, false));
        // Another character starts over.
        Assert.False(gate.Step(new JdCharacter(8800, "Bob"), true, true));
    }

    [Fact]
    public void PresetsWaitForTheRunningOneAndATenthOfASecond()
    {
        var now = new DateTime(2026, 1, 1);
        // The clock reads the captured local, so moving now moves it.
        var gate = new JdPresetGate(() => now);
        Assert.True(gate.TryBegin());
        Assert.False(gate.TryBegin());
        gate.Finish();
        now = now.AddSeconds(.05);
        Assert.False(gate.TryBegin());
        now = now.AddSeconds(.05);
        // Exactly 100 ms after Finish is enough: the bound is inclusive.
        Assert.True(gate.TryBegin());
    }
}
