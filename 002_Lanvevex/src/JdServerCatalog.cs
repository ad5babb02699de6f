namespace Lanvevex;

/// <summary>
/// The zone a JD Main client is logged into. No reader gives the zone's place in game memory, so
/// no zone is reported and presence shows the client online with its zone unread.
/// </summary>
public sealed class JdSessionReader
{
    public JdSessionReader(JdProcessMemory memory, long imageBase) { }
    public bool TryReadZone(JdCharacter character, out int zone) { zone = 0; return false; }
}

/// <summary>
/// Server names from the JD client's own userdata\server\serverlist.txt, read as
/// PresenceServerCatalog reads the other games' lists.
/// </summary>
public sealed class JdServerCatalog(string executable)
{
    readonly PresenceServerCatalog servers = new(JdMainProfile.GameId, executable);
    public string? Name(int zone) => servers.Name(zone);
}
