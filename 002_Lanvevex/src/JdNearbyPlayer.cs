#nullable enable
namespace Lanvevex;
using System;
public sealed record JdNearbyPlayer(
    int RoleId,
    string Name,
    double Distance,
    long Address,
    int ClassId = 0)
{
    public string ClassName { get; init; } = "";
    public int HomeZoneId { get; init; }
    public string? ServerName { get; init; }
    public JdRadarRelation Relation { get; init; }
    public System.Collections.Generic.IReadOnlyList<JdRadarCompanion> Companions { get; init; }
        = Array.Empty<JdRadarCompanion>();
    public string Label
        => $"{Name} ({RoleId}) · {(ClassName.Length==0?"#"+ClassId:ClassName)} · {Distance:0.0}";
}
public enum JdRadarRelation { Unknown }
public sealed record JdRadarCompanion(int TemplateId, string Name, double Distance, bool IsSummon);
public static class JdRadarRules
{
    /// <summary>No reader tells battle sides yet, so every player reads as unknown.</summary>
    public static string Label(JdRadarRelation relation) => L.T(relation == JdRadarRelation.Unknown ? "Relation unknown" : relation.ToString());
}
public static class JdTargetPriorities
{
    /// <summary>
    /// Cycles the preferred group in id order from the current target, wrapping round, and turns to
    /// the other group only when the preferred one holds nobody but the current target. Players are
    /// already filtered by the caller; monster ids are negative, player role ids positive.
    /// </summary>
    public static JdTargetCandidate? Next(JdTargetPriority priority, IEnumerable<JdNearbyPlayer> players,
        IReadOnlyList<JdTargetCandidate> monsters, int current)
    {
        JdTargetCandidate[] people = [.. players.Select(p => new JdTargetCandidate(p.RoleId, p.Name, p.Address, false, 0))];
        IReadOnlyList<JdTargetCandidate>[] groups = priority switch
        {
            JdTargetPriority.PlayersOnly => [people],
            JdTargetPriority.PlayersFirst => [people, monsters],
            _ => [monsters, people],
        };
        foreach (var group in groups)
        {
            var ordered = group.Where(c => c.Id != current).OrderBy(c => c.Id).ToArray();
            if (ordered.Length > 0) return ordered.FirstOrDefault(c => c.Id > current) ?? ordered[0];
        }
        return null;
    }
}
