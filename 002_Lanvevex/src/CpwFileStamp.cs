/*
 * Holds a file's Size and Written values; as a record, two stamps are equal when both values
 * match.
 */
namespace Lanvevex;

public sealed record CpwFileStamp(long Size,long Written);
