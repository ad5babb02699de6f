/*
 * Immutable session identity; its value equality is what profile lookups compare.
 */
namespace Lanvevex;

public sealed record JdSessionIdentity(int AccountId, int RoleId, int ZoneId, int HomeZoneId, bool CrossServer);
