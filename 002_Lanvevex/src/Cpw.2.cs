using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using SharpCompress.Compressors;
using SharpCompress.Compressors.BZip2;

namespace Lanvevex;

/// <summary>
/// Per-game settings for the verification pass.
/// </summary>
/// <param name="Id">Game identifier.</param>
/// <param name="PublicKeyPem">PEM-encoded public key.</param>
/// <param name="Pid">Game pid.</param>
/// <param name="Channels">Channels of the game.</param>
/// <param name="Mounts">Mounts of the game.</param>
/// <param name="ArchiveEncoding">Code page used for archive entry names.</param>
/// <param name="VersionChannel">Channel that carries the version.</param>
/// <param name="WindowsPathOverrides">Whether Windows path overrides apply.</param>
public sealed record CpwGame(
    string Id,
    string PublicKeyPem,
    string Pid,
    CpwChannel[] Channels,
    CpwMount[] Mounts,
    int ArchiveEncoding = 936,
    string VersionChannel = "element",
    bool WindowsPathOverrides = false);

/// <summary>
/// The output of a verification pass. Captures the server's
/// per-list revision counters and the backing-file results; see
/// <see cref="CpwReport.Summary"/>.
/// </summary>
public sealed record CpwReport(
    string Game,
    string Server,
    DateTime CheckedUtc,
    Dictionary<string, int> Revisions,
    List<CpwFinding> Files
)
{
    /// <summary>True once the verification pass has run to completion.</summary>
    public bool Completed { get; set; }

    /// <summary>Counts of each finding status, suitable for a UI headline.</summary>
    public string Summary =>
        $"{Files.Count(f => f.Status == "OK")} verified, {Files.Count(f => f.Status == "Covered")} archive containers checked by resources, {Files.Count(f => f.Status == "Missing")} missing, {Files.Count(f => f.Status == "Changed")} changed, {Files.Count(f => f.Status == "Error")} errors.";
}

/// <summary>
/// A single result line from the verification pass.
/// </summary>
/// <param name="Path">Backing file the finding refers to.</param>
/// <param name="Status">OK, Covered, Missing, Changed, or Error.</param>
/// <param name="Detail">Optional human-readable explanation.</param>
public sealed record CpwFinding(string Path, string Status, string? Detail = null);

/// <summary>
/// Thrown when the server's baseline has not caught up to its lists yet.
/// </summary>
public sealed class CpwBaselineRequiredException(string message) : IOException(message);

/// <summary>
/// Thrown when the patch server begins a new publication while LANVEVEX is reading
/// a mixed generation.
/// </summary>
public sealed class CpwPublicationChangedException() : IOException(
    "The patch server changed during verification. Waiting for the new publication before retrying.");

/// <summary>
/// A verification result whose server signature was accepted.
/// </summary>
/// <param name="Game">Game the payload was accepted for.</param>
/// <param name="Server">Patch server origin.</param>
/// <param name="KeyHash">Key hash.</param>
/// <param name="Revisions">Revision counter per list name.</param>
/// <param name="CheckedUtc">When the server signature was accepted.</param>
/// <param name="ListHashes">Optional list name to hash map.</param>
/// <param name="ManifestPaths">Optional manifest file path to hash map.</param>
public sealed record CpwVerified(
    string Game,
    string Server,
    string KeyHash,
    Dictionary<string, int> Revisions,
    DateTime CheckedUtc,
    Dictionary<string, string>? ListHashes = null,
    Dictionary<string, string>? ManifestPaths = null);
