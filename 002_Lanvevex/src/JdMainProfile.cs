/*
 * Recognises supported game executables by the SHA-256 of their content, compared
 * case-insensitively with two accepted hex digests. It also holds the constants that the memory
 * reader and the overlay depend on.
 */
using System.IO; using System.Security.Cryptography;
namespace Lanvevex;
/// <summary>Live JD Reborn binary identified by content, not by its copied filename.</summary>
public static class JdMainProfile {
    public const string Sha256 = "E8DB60B5EAE8708028F3E34AB0BBAFD4EB8239139325630D17666D35FB0BC981";
    public const string ChineseSha256 = "877B2FBF679D2D656742C92BE873F48BB546AFB3C7743AFED8D2E912324CE391";
    public const long GamePointerRva = 0x15fabf0;
    public const string GameId = "jd-reborn";
    public static bool SupportsHash(string hash) => string.Equals(hash, Sha256, StringComparison.OrdinalIgnoreCase)
        || string.Equals(hash, ChineseSha256, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The name includes both pid and start ticks, so a reused pid gets a different key. The Local\
    /// prefix scopes the name to the current session.
    /// </summary>
    public static string InstanceKey(int pid, long startTicks) => "Local\\LANVEVEX.JdMainOverlay." + pid + "." + startTicks;
    /// <summary>Overlay can help only when the exact live executable is selected.</summary>
    public static bool Allows(string game, string branch, string hash) => game == "jd-reborn" && branch == "live" && SupportsHash(hash);
    /// <summary>
    /// Convert.ToHexString yields uppercase hex. The comparison in SupportsHash ignores case
    /// anyway.
    /// </summary>
    public static string Hash(string path) { using FileStream input = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(input)); }
    public static bool Matches(string path) => SupportsHash(Hash(path));
}
