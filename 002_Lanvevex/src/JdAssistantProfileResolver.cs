/*
 * Works out which role id's settings profile a session should use. Sessions that are not
 * cross-server resolve to their own RoleId and are remembered as home. Cross-server sessions
 * follow a JSON link file under root/profile-links when one exists. If there is no link and the
 * remembered home session has the same account and zone and a matching name, a link to home's role
 * is written. The last session and name pair is memoized; LinkExisting writes a link on request
 * and clears that memo.
 */
namespace Lanvevex;

using System;
using System.Text.Json;
using System.IO;

public sealed class JdAssistantProfileResolver
{
    string root;
    /// <summary>
    /// Home is only set by an earlier non-cross-server Resolve on this instance, so a first
    /// cross-server Resolve with no link returns its own RoleId.
    /// </summary>
    JdSessionIdentity? home;
    string? homeName;
    JdSessionIdentity? cached;
    string? cachedName;
    int cachedProfile;
    public JdAssistantProfileResolver(string root) { this.root = root; }
    string LinkPath(JdSessionIdentity s) => Path.Combine(root, "profile-links", $"{s.AccountId}-{s.HomeZoneId}-{s.ZoneId}-{s.RoleId}.json");
    public int Resolve(JdSessionIdentity session, string name)
    {
        // Record equality compares all five fields, so an equal new session instance also hits the
        // memo.
        if (session == cached && name == cachedName) return cachedProfile;
        var result = session.RoleId;
        if (!session.CrossServer) { home = session; homeName = name; }
        else
        {
            var path = LinkPath(session);
            if (File.Exists(path))
            {
                // Link files over 4096 bytes are rejected before parsing.
                if (new FileInfo(path).Length > 4096) throw new InvalidDataException("Invalid character profile link.");
                var link = JsonSerializer.Deserialize<Link>(File.ReadAllText(path));
                // Every field must match the session and name, so a link written under another
                // character name throws rather than being ignored.
                if (link == null || link.AccountId != session.AccountId || link.HomeZoneId != session.HomeZoneId || link.CrossZoneId != session.ZoneId || link.CrossRoleId != session.RoleId || link.Name != name || link.OriginalRoleId <= 0) throw new InvalidDataException("Character profile link does not match this session.");
                result = link.OriginalRoleId;
            }
            else if (home is { AccountId: var account, ZoneId: var zone } && account == session.AccountId && zone == session.HomeZoneId && (homeName == name || name == homeName + "[" + session.HomeZoneId + "]"))
            {
                // The name may be home's name or home's name plus the home zone in brackets, e.g.
                // "Aria" or "Aria[12]" for home zone 12.
                result = home.RoleId;
                Write(session, name, result);
            }
        }
        // Memoized even when no link applied and the result is the cross-server RoleId.
        cached = session; cachedName = name; cachedProfile = result; return result;
    }
    public void LinkExisting(JdSessionIdentity session, string name, int originalRole)
    {
        // Only a cross-server session may link, and only to a positive role other than its own.
        if (!session.CrossServer || originalRole <= 0 || originalRole == session.RoleId) throw new InvalidDataException("Invalid cross-server profile mapping.");
        if (!File.Exists(Path.Combine(root, @"jd-main-2209", originalRole + ".json"))) throw new InvalidDataException("Original character settings were not found.");
        // Loads the target role's store first; an exception there leaves no link written.
        new JdAssistantStore(root, originalRole).Load();
        Write(session, name, originalRole); cached = null;
    }
    void Write(JdSessionIdentity session, string name, int originalRole)
    {
        var path = LinkPath(session);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var link = new Link(session.AccountId, session.HomeZoneId, session.ZoneId, session.RoleId, originalRole, name);
        // An existing identical link is a no-op, judged by record equality; a different one
        // throws.
        if (File.Exists(path)) { if (JsonSerializer.Deserialize<Link>(File.ReadAllText(path)) != link) throw new IOException("A different character profile is already linked."); return; }
        // Writes to a unique temporary file and then moves it without overwrite, so a concurrent
        // writer that created the link first makes the move throw; the finally deletes the
        // leftover temporary file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(link));
            File.Move(temporary, path, false);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Value equality on this record is what the existing-link check compares.
    /// </summary>
    sealed record Link(int AccountId, int HomeZoneId, int CrossZoneId, int CrossRoleId, int OriginalRoleId, string Name);
}
