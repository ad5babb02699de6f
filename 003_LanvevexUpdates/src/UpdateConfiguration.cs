/*
 * Update settings: the manifest URL, a PEM public key, and a channel that defaults to "stable".
 */
namespace Lanvevex.Updates;

public record UpdateConfiguration(string ManifestUrl, string PublicKeyPem, string Channel = "stable");
