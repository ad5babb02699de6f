using Lanvevex;
using Xunit;

public class ClientDetectionTests : IDisposable
{
    readonly string parent = Directory.CreateTempSubdirectory("lanvevex-detect-").FullName;
    public void Dispose() => Directory.Delete(parent, true);

    string Client(string name, params (string Path, string Text)[] files)
    {
        // Every tree lies under parent/Games, and Detect searches from parent.
        string root = Path.Combine(parent, "Games", name);
        foreach (var (path, text) in files)
        {
            string full = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
        }
        return root;
    }

    [Fact]
    public void DetectFindsAnInstalledClientAndRefusesALookAlike()
    {
        var reborn = GameCatalog.Defaults.Single(g => g.Id == "jd-reborn");
        var classic = GameCatalog.Defaults.Single(g => g.Id == "jd-classic");
        // An executable plus a .pck archive in element is enough for jd-reborn.
        string client = Client("JD", ("element/elementclient64.exe", "MZ"), ("element/models.pck", "pck"));
        // No archive in the resource folder: not a client.
        Client("Empty", ("element/elementclient64.exe", "MZ"));
        // A JD tree whose patcher names the classic host belongs to jd-classic, not jd-reborn.
        string other = Client("Classic", ("element/elementclient.exe", "MZ"), ("element/gfx.pck", "pck"), ("patcher/server/updateserver.txt", "http://patch-b.example/"));

        // Detect returns full paths; the tree without an archive is listed under neither profile.
        Assert.Equal([Path.GetFullPath(client)], GameCatalog.Detect(reborn, parent));
        Assert.Equal([Path.GetFullPath(other)], GameCatalog.Detect(classic, parent));
    }
}
