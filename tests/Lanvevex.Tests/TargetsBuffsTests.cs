using System.Text;
using Lanvevex;
using Xunit;

public class TargetsBuffsTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("lanvevex-targets-").FullName;
    public void Dispose() => Directory.Delete(root, true);

    // The monster list hangs off the same player object as the character.
    const long Image = AssistantTests.Image, Player = AssistantTests.Player, Core = AssistantTests.Core,
        Objects = 0x620000, Container = 0x640000, Buckets = 0x650000;

    /// <summary>A monster entity and its hash node as JdMonsterTargetReader walks them.</summary>
    static void Monster(AssistantTests.GameMemory memory, long node, long next, long entity, int id, int instance)
    {
        // The node holds an 8-byte next pointer, an 8-byte entity pointer, then a 4-byte id. A
        // next of 0 ends the chain.
        memory.Write(node, [.. BitConverter.GetBytes(next), .. BitConverter.GetBytes(entity), .. BitConverter.GetBytes(id)]);
        memory.Pointer(entity, Image + 17405248);
        // The id and instance sit side by side. The instance gives the candidate name "#4" and its
        // last field.
        memory.Write(entity + 360, [.. BitConverter.GetBytes(id), .. BitConverter.GetBytes(instance)]);
        memory.Int(entity + 800, 0);
    }

    [Fact]
    public void TargetCycleFollowsEachPriorityOverPlayersAndTheMonstersReadFromTheGame()
    {
        var memory = AssistantTests.InGame(4711, "Ann");
        memory.Pointer(Player + 24, Objects);
        // The current target is -30, the first monster.
        memory.Int(Core + 12916, -30);
        memory.Pointer(Objects + 80, Container);
        memory.Pointer(Container, Image + 18286448);
        memory.Pointer(Container + 48, Buckets);
        // There are two buckets, and the third monster is reached only through the first node's
        // next link.
        memory.Pointer(Container + 72, 2);
        memory.Write(Buckets, [.. BitConverter.GetBytes(0x700000L), .. BitConverter.GetBytes(0x700100L)]);
        Monster(memory, 0x700000, 0x700200, 0x710000, -30, 3);
        Monster(memory, 0x700100, 0, 0x720000, -20, 4);
        Monster(memory, 0x700200, 0, 0x730000, -50, 5);
        var character = new JdCharacter(4711, "Ann");
        var reader = new JdMonsterTargetReader(memory, Image);
        Assert.True(reader.TryRead(character, out var monsters));
        Assert.True(reader.TryReadCurrent(character, out var current));
        Assert.Equal(-30, current);
        JdNearbyPlayer[] players = [new(9, "Bob", 5, 0x800000), new(5, "Cid", 8, 0x810000)];

        // Players first: the monster target moves to the lowest role id, then on round the players.
        Assert.Equal(new JdTargetCandidate(5, "Cid", 0x810000, false, 0), JdTargetPriorities.Next(JdTargetPriority.PlayersFirst, players, monsters, current));
        Assert.Equal(9, JdTargetPriorities.Next(JdTargetPriority.PlayersFirst, players, monsters, 5)!.Id);
        // From 9, the highest player id, the cycle wraps back to 5.
        Assert.Equal(5, JdTargetPriorities.Next(JdTargetPriority.PlayersOnly, players, monsters, 9)!.Id);
        // Monsters first cycles the monsters in id order and wraps round.
        Assert.Equal(new JdTargetCandidate(-20, "#4", 0x720000, true, 4), JdTargetPriorities.Next(JdTargetPriority.MonstersFirst, players, monsters, current));
        Assert.Equal(-50, JdTargetPriorities.Next(JdTargetPriority.MonstersFirst, players, monsters, -20)!.Id);
        // The other group is used only when the preferred one holds nobody but the current target.
        Assert.Equal(-50, JdTargetPriorities.Next(JdTargetPriority.PlayersFirst, [players[0]], monsters, 9)!.Id);
        // The only monster is the current one, so the cycle turns to the lowest player, 5.
        Assert.Equal(5, JdTargetPriorities.Next(JdTargetPriority.MonstersFirst, players, [monsters.Single(m => m.Id == -30)], current)!.Id);
        // Players only never turns to monsters.
        Assert.Null(JdTargetPriorities.Next(JdTargetPriority.PlayersOnly, [players[0]], monsters, 9));
    }

    [Fact]
    public void BuffCatalogReadsNamesDescriptionsAndEssentialBuffs()
    {
        // The ^ markers and six hex digits are dropped. Text before the first \r is the name, and
        // the rest is the description with \r as a newline. A repeated id keeps its last line, and
        // 70000 is dropped. In the essential list the // line is ignored, and 99 marks nothing
        // because it has no entry.
        var catalog = new JdBuffCatalog("""
            #_index
            #_begin
            12	"^ffcb4aIron Skin^ffffff\rDefence +20%.\rLasts 30 s."
            40	"Haste"
            70000	"Beyond tracked ids"
            40	"Swift"
            """, "12\r\n// essential\r\n99\r\n");
        Assert.Equal(new JdBuffDefinition(12, "Iron Skin", "Defence +20%.\nLasts 30 s.", true), catalog.Entries[12]);
        Assert.Equal(new JdBuffDefinition(40, "Swift", "", false), catalog.Entries[40]);
        Assert.Equal([12, 40], catalog.Entries.Keys.Order());
    }

    [Fact]
    public void BuffListExportedImportsBackAndAnOversizedOrMalformedListIsRefused()
    {
        var store = new JdAssistantStore(root, 7);
        var settings = store.Load();
        settings.TrackedBuffIds = [40, 12];
        var shared = JdBuffListShare.Export(settings.TrackedBuffIds);
        // The export is sorted ascending whatever the stored order.
        Assert.Equal("[12,40]", shared);
        // An import replaces only the list it is for; the settings then save as they are.
        JdBuffListShare.Apply(settings, true, shared);
        store.Save(settings);
        var saved = store.Load();
        Assert.Equal([12, 40], saved.TrackedTargetBuffIds.Order());
        Assert.Equal([12, 40], saved.TrackedBuffIds.Order());

        // These are refused: 2049 ids (over the limit), ids 0 and 65536 (out of range), an object
        // instead of an array, null, and truncated JSON.
        foreach (var bad in new[] { JdBuffListShare.Export(Enumerable.Range(1, 2049)), "[0]", "[65536]", "{\"TrackedBuffIds\":[1]}", "null", "[1," })
            Assert.Throws<InvalidDataException>(() => JdBuffListShare.Apply(saved, false, bad));
        // A refused import leaves the list unchanged.
        Assert.Equal([12, 40], saved.TrackedBuffIds.Order());
    }

    [Fact]
    public void PresenceNamesTheZoneFromTheClientsServerListAndKeepsSevenClientsPerZone()
    {
        var executable = Path.Combine(root, "element", "elementclient64.exe");
        Directory.CreateDirectory(Path.Combine(root, "element", "userdata", "server"));
        File.WriteAllText(Path.Combine(root, "element", "userdata", "server", "serverlist.txt"),
            "Dragonvale  29000*29001:10.0.0.5  12\r\nPhoenix  29000:10.0.0.6  14\r\n", Encoding.Unicode);
        var servers = new JdServerCatalog(executable);
        Assert.Equal("Dragonvale", servers.Name(12));
        Assert.Null(servers.Name(99));

        // Each session's state as AccountClientSession.Read gives it for a JD Main client.
        (AccountClientSession Session, AccountClientState State)[] clients = [.. Enumerable.Range(1, 9).Select(i => (Zone: (int?)12, Pid: 100 + i))
            .Append((14, 200)).Append((null, 300))
            .Select(c => (Session: new AccountClientSession("a" + c.Pid, JdMainProfile.GameId, "live", c.Pid, 1000 + c.Pid, executable),
                State: c.Zone is int zone ? new AccountClientState(true, true, zone, null, servers.Name(zone), "Ann")
                    : new AccountClientState(true, true, null, "Online; zone could not be read.", null, "Ann")))
            .Append((new AccountClientSession("gone", JdMainProfile.GameId, "live", 400, 1400, executable), new AccountClientState(false)))];
        var counts = JdZoneClientCounts.From(clients.Select(c => c.State));
        // The gone client is counted nowhere. The unreadable one counts only as Unknown.
        Assert.Equal((9, 1, 1), (counts.Count(12), counts.Count(14), counts.Unknown));
        // Zone 12 already holds nine, more than seven, so it cannot take another client.
        Assert.False(counts.CanLaunch(12));
        Assert.True(counts.CanLaunch(14));
        // The two newest clients over seven in zone 12 are the ones asked to close.
        Assert.Equal([108, 109], JdZoneClientCounts.Excess(clients, 7).Select(c => c.Session.Pid).Order());
    }
}
