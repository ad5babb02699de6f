namespace Lanvevex;

/// <summary>
/// Immutable buff entry; as a record, equality compares all four values.
/// </summary>
public sealed record JdBuffDefinition(int Id, string Name, string Description, bool Essential);
