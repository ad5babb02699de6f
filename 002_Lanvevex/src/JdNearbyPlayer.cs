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
