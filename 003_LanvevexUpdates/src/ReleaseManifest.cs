/*
 * Records for a release: the package's product, channel, version, URL, size and hash, its file
 * list, and a signed payload.
 */
namespace Lanvevex.Updates;

public sealed record ReleaseFile(string Path, long Size, string Sha256);
public sealed record ReleaseManifest(string Product, string Channel, string Version, string Url, long Size, string Sha256, ReleaseFile[] Files);
public sealed record SignedRelease(string Payload, string Signature);
