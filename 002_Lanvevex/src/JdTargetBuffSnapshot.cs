namespace Lanvevex;
/// <summary>
/// Pairs one target's role id and name with its active buffs.
/// </summary>
public sealed record JdTargetBuffSnapshot(int RoleId, string Name, IReadOnlyList<JdActiveBuff> Buffs);
