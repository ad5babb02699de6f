/*
 * Counts running clients per zone and picks surplus clients, keeping each zone under a limit of 7
 * by default. From builds the counts that Count, CanLaunch and Label read, while Excess works on
 * session and state pairs directly.
 */
namespace Lanvevex;

public sealed record JdZoneClientCounts(IReadOnlyDictionary<int, int> Zones, int Unknown)
{
    public static JdZoneClientCounts From(IEnumerable<AccountClientState> states)
    {
        // Only alive states are counted; alive ones that are offline or have no positive zone go
        // to Unknown instead of a zone.
        var alive = states.Where(s => s.Alive).ToArray();
        return new JdZoneClientCounts(alive.Where(s => s.Online && s.Zone is > 0).GroupBy(s => s.Zone!.Value).ToDictionary(g => g.Key, g => g.Count()),
            alive.Count(s => !s.Online || s.Zone is null or <= 0));
    }
    public static IEnumerable<(AccountClientSession Session, AccountClientState State)> Excess(
        IEnumerable<(AccountClientSession Session, AccountClientState State)> clients, int limit = 7) =>
        clients.Where(r => r.Session.GameId == "jd-reborn" && r.State.Alive && r.State.Online && r.State.Zone is > 0)
            .GroupBy(r => r.State.Zone!.Value)
            .SelectMany(g => g.OrderBy(r => r.Session.StartTicks).ThenBy(r => r.Session.Pid).Skip(limit));
    public int Count(int zone) => Zones.TryGetValue(zone, out var count) ? count : 0;
    public bool CanLaunch(int zone, int limit = 7) => zone > 0 && Count(zone) < limit;
    public string Label(int limit = 7)
    {
        var label = string.Join(" | ", Zones.OrderBy(p => p.Key).Select(p => $"[{p.Key}] {p.Value}/{limit}"));
        if (Unknown > 0) label += (label.Length > 0 ? " | " : "") + L.T("Zone pending") + ": " + Unknown;
        return label.Length > 0 ? label : $"{L.T("Running clients")}: 0/{limit} {L.T("per zone")}";
    }
}
