namespace Lanvevex;

/// <summary>Account-side client evidence, kept independent of the WPF types.</summary>
public sealed record AccountClientState(bool Alive, bool Online = false,
    int? Zone = null, string? ZoneStatus = null, string? ServerName = null,
    string? CharacterName = null, string GameId = "jd-reborn");
