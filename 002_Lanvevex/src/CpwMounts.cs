/*
 * Immutable records describing archive mounts by path prefix and named download channels.
 */
namespace Lanvevex;

public sealed record CpwMount(string Prefix,string Archive,bool KeepPrefix,string? ResourcePrefix=null);
public sealed record CpwChannel(string Name,string Destination,string PayloadRoot);
