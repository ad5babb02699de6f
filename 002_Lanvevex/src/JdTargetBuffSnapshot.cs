namespace Lanvevex;
/// <summary>
/// Pairs one target's role id and name with its active buffs.
/// </summary>
public sealed record JdTargetBuffSnapshot(int RoleId, string Name, IReadOnlyList<JdActiveBuff> Buffs);
/// <summary>
/// EndTime is server time; zero or below means no expiry.
/// </summary>
public sealed record JdActiveBuff(int Id, long EndTime, int Stacks);
