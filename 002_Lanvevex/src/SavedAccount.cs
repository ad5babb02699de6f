using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanvevex;

/// <summary>
/// A LANVEVEX account linked on this Windows user. Its tokens live in Credential Manager; the list
/// file keeps only the id, name and whether the account must be linked again.
/// </summary>
public sealed class SavedAccount(string id, string name)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public bool Unusable { get; set; }
    [JsonIgnore] public bool IsActive { get; set; }
    IReadOnlyList<AccountClientState> presence = [];
    /// <summary>Keeps the latest client states read for this account's tracked clients.</summary>
    public void UpdatePresence(IEnumerable<AccountClientState> states) => presence = states.ToArray();
    /// <summary>The presence tag of this account's clients of one game, "" when none runs.</summary>
    public string OnlineTagFor(string? gameId) => AccountClientSession.Label(presence.Where(s => s.GameId == gameId));
}

/// <summary>
/// The launcher PIN as stored for the Windows user: a salted PBKDF2 hash, the failed attempts in a
/// row and the time before which no attempt is accepted.
/// </summary>
public sealed record PinRecord(string Salt, string Hash, int Failures = 0, DateTimeOffset RetryAt = default);

public static class AccountPin
{
    public static bool Valid(string pin) => pin.Length == 4 && pin.All(char.IsAsciiDigit);
    public static PinRecord Create(string pin)
    {
        if (!Valid(pin)) throw new ArgumentException("Enter exactly four digits.");
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        return new(Convert.ToBase64String(salt), Derive(pin, salt));
    }
    /// <summary>
    /// A wrong PIN counts a failure; from the third failure in a row each one locks further
    /// attempts for a doubling delay of 30 seconds, 1 minute, 2 minutes... up to one hour. A
    /// correct PIN clears the count.
    /// </summary>
    public static (bool ok, PinRecord updated) Check(PinRecord record, string pin, DateTimeOffset now)
    {
        if (record.RetryAt > now) return (false, record);
        bool ok = Valid(pin) && CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(record.Hash), Convert.FromBase64String(Derive(pin, Convert.FromBase64String(record.Salt))));
        if (ok) return (true, record with { Failures = 0, RetryAt = default });
        int failures = record.Failures + 1;
        return (false, record with { Failures = failures, RetryAt = failures < 3 ? default : now + TimeSpan.FromSeconds(Math.Min(3600, 30 << Math.Min(failures - 3, 7))) });
    }
    static string Derive(string pin, byte[] salt) => Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(pin, salt, 200_000, HashAlgorithmName.SHA256, 32));
}

public static class DeviceIdentity
{
    /// <summary>A random id made once per data folder and kept in device-id.json beside the other launcher data.</summary>
    public static Guid Get(string folder)
    {
        string path = Path.Combine(folder, "device-id.json");
        try { if (File.Exists(path) && JsonSerializer.Deserialize<Guid>(File.ReadAllText(path)) is var id && id != Guid.Empty) return id; }
        catch (JsonException) { }
        Guid created = Guid.NewGuid();
        SafeFiles.AtomicJson(path, created);
        return created;
    }
}
