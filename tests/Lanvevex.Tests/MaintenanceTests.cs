using System.Text;
using Lanvevex;
using Xunit;

/// <summary>
/// Client maintenance jobs on temporary client trees. LowSpecGfx.Set and PckCompactor.Run first ask
/// GameLibrary.IsRunning (a WPF control), so their archive and transaction steps are run here directly.
/// </summary>
public sealed class MaintenanceTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("lanvevex-maintenance-").FullName;
    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }
    /// <summary>
    /// A progress sink that ignores every report.
    /// </summary>
    static readonly IProgress<TransferProgress> Quiet = new InstallationFiles.ForwardProgress(_ => { });

    string Write(string relative, byte[] bytes)
    {
        string path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>An archive made the way the product makes one: the embedded empty layout, then Rebuild.</summary>
    async Task<string> Archive(string game, string relative, Dictionary<string, string> entries)
    {
        // Each call gets its own seed file.
        string seed = Path.Combine(root, "seeds", Guid.NewGuid().ToString("N") + ".pck");
        PckInventory.For(game).CreateEmpty(seed);
        string path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Each entry's text goes into its own source file; the map pairs entry names with those
        // paths.
        var files = entries.ToDictionary(p => p.Key, p => Write("sources/" + Guid.NewGuid().ToString("N"), Encoding.UTF8.GetBytes(p.Value)));
        using (var empty = new AngelicaArchive(seed, game)) await empty.Rebuild(path, files, CancellationToken.None);
        return path;
    }

    static async Task<Dictionary<string, string>> Contents(AngelicaArchive archive)
    {
        var result = new Dictionary<string, string>();
        foreach (var entry in archive.Entries.Values)
        {
            using var output = new MemoryStream();
            await archive.Export(entry, output, CancellationToken.None);
            result[entry.Name] = Encoding.UTF8.GetString(output.ToArray());
        }
        return result;
    }

    [Fact]
    public async Task DefragmentingAFragmentedArchiveMakesItSmallerWithEveryEntryIntact()
    {
        string first = await Archive("jd-reborn", "first.pck", new() { ["models/a.ski"] = new string('a', 5000), ["models/version.sw"] = "1520 0\r\n" });
        // Replacing an entry in place leaves its old bytes behind, as patching does.
        string fragmented = Path.Combine(root, "fragmented.pck");
        using (var archive = new AngelicaArchive(first, "jd-reborn"))
            await archive.Rebuild(fragmented, new Dictionary<string, string> { ["models/a.ski"] = Write("b.raw", Encoding.UTF8.GetBytes("patched")) }, CancellationToken.None);
        string compacted = Path.Combine(root, "compacted.pck");
        using var source = new AngelicaArchive(fragmented, "jd-reborn");
        Assert.True(source.WastedBytes >= 5000);
        // compact drops the waste and adds no entries.
        await source.Rebuild(compacted, new Dictionary<string, string>(), CancellationToken.None, compact: true);
        using var result = new AngelicaArchive(compacted, "jd-reborn");

        // Compaction must shrink the file by more than the 5000 bytes of waste.
        Assert.True(result.ArchiveBytes < source.ArchiveBytes - 5000);
        Assert.Equal(0, result.WastedBytes);
        Assert.Equal(new Dictionary<string, string> { ["models/a.ski"] = "patched", ["models/version.sw"] = "1520 0\r\n" }, await Contents(result));
        foreach (var entry in source.Entries.Values)
            Assert.Equal(await source.PackedMd5(entry, CancellationToken.None), await result.PackedMd5(result.Entries[entry.Name], CancellationToken.None));
    }

    [Fact]
    public async Task LowSpecArchiveCarriesTheInstalledVersionAndItsSwapRollsBackOnFailure()
    {
        string installed = await Archive("jd-classic", "element/gfx.pck", new() { ["gfx/version.sw"] = "1520 3\r\n", ["gfx/a.dds"] = "full" });
        byte[] originalBytes = File.ReadAllBytes(installed);
        // The low-spec archive is built on an empty copy of the installed one and gets the marker.
        string seed = Path.Combine(root, "job/seed.pck"), ready = Path.Combine(root, "job/ready.pck");
        Directory.CreateDirectory(Path.GetDirectoryName(seed)!);
        // The empty copy keeps the installed archive's layout.
        using (var original = new AngelicaArchive(installed, "jd-classic")) original.CreateEmpty(seed);
        string marker = Write("job/version.raw", Encoding.ASCII.GetBytes("1520 0\r\n"));
        using (var empty = new AngelicaArchive(seed, "jd-classic"))
            await empty.Rebuild(ready, new Dictionary<string, string> { ["gfx/a.dds"] = Write("job/0.raw", Encoding.UTF8.GetBytes("low")), ["gfx/version.sw"] = marker, ["version.sw"] = marker }, CancellationToken.None);
        using (var written = new AngelicaArchive(ready, "jd-classic"))
        {
            Assert.Equal("1520 0\r\n"u8.ToArray(), await written.ReadSmall(written.Entries["version.sw"], CancellationToken.None));
            Assert.Equal("low", (await Contents(written))["gfx/a.dds"]);
        }

        // A stale continuation beside the installed archive must go with the swap.
        Write("element/gfx.pkx", [1, 2, 3]);
        var files = new Dictionary<string, string> { ["element/gfx.pck"] = ready };
        // The failing check must undo everything: the archive keeps its old bytes, the
        // continuation comes back, and the journal is removed.
        Assert.Throws<IOException>(() => CpwTransaction.Apply(root, files, deleted: ["element/gfx.pkx"], progress: Quiet, validate: () => throw new IOException("check failed")));
        Assert.Equal(originalBytes, File.ReadAllBytes(installed));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(root, "element/gfx.pkx")));
        Assert.False(File.Exists(Path.Combine(root, ".lanvevex-cpw/journal.json")));

        // Without a check the swap commits, and the continuation is deleted.
        CpwTransaction.Apply(root, files, deleted: ["element/gfx.pkx"], progress: Quiet);
        Assert.Equal(File.ReadAllBytes(ready), File.ReadAllBytes(installed));
        Assert.False(File.Exists(Path.Combine(root, "element/gfx.pkx")));
    }

    [Fact]
    public void SystemSettingsPresetRewritesOnlyItsValues()
    {
        // Latin-1 checks that non-ASCII bytes are written back unchanged.
        var latin1 = Encoding.Latin1;
        string path = Write("element/userdata/SystemSettings.ini", latin1.GetBytes("; réglages\r\n[Video]\r\nTreeDetail = 2 ; trees\r\nShadow=1\r\nTitle=Café\r\n[Audio]\r\nSFX=50\r\n[Other]\r\nShadow=1\r\n"));
        byte[] before = File.ReadAllBytes(path);
        var settings = new ClientSystemSettings(path);
        settings.ApplyPreset("jd-reborn", 0);
        settings.Save();

        // Only values in [Video] change. Spacing, the trailing comment and the Shadow key under
        // [Other] are left as they were.
        Assert.Equal(latin1.GetBytes("; réglages\r\n[Video]\r\nTreeDetail = 0 ; trees\r\nShadow=0\r\nTitle=Café\r\n[Audio]\r\nSFX=50\r\n[Other]\r\nShadow=1\r\n"), File.ReadAllBytes(path));
        // The backup holds the bytes from before the save.
        Assert.Equal(before, File.ReadAllBytes(path + ".lanvevex-backup"));
    }

    [Fact]
    public void SystemSettingsFromTheShippedDefaultRefuseToOverwriteAnOutsideChange()
    {
        var game = GameCatalog.Defaults.Single(g => g.Id == "jd-reborn");
        string path = ClientSystemSettings.Ensure(game, root);
        var settings = new ClientSystemSettings(path);
        settings.ApplyPreset(game.Id, 2);
        Assert.Contains(settings.Entries, e => e.Key == "TreeDetail" && e.Value == "4");
        // A change made on disk after loading makes Save refuse rather than overwrite it.
        File.AppendAllText(path, "Shadow=0\r\n");

        Assert.Throws<IOException>(settings.Save);
        Assert.EndsWith("Shadow=0\r\n", File.ReadAllText(path));
    }

    [Fact]
    public void DependencyCheckReportsAMissingImportAWrongArchitectureAndAnUnreadableDll()
    {
        // A managed AnyCPU image is a 32-bit PE that imports mscoree.dll.
        string exe = Path.Combine(root, "element/elementclient.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.Copy(typeof(MaintenanceTests).Assembly.Location, exe);
        // The system folder is empty, so no system DLL can satisfy the import.
        string system = Directory.CreateDirectory(Path.Combine(root, "system")).FullName;

        var report = ClientDependencies.Check(exe, root, system);
        Assert.Equal("x86", report.Architecture);
        Assert.Equal([new DependencyIssue("mscoree.dll", "elementclient.exe", "Missing or incompatible DLL", false)], report.Issues);

        // A core library image is now found locally, but it is reported as the wrong architecture
        // for this x86 image.
        File.Copy(typeof(object).Assembly.Location, Path.Combine(root, "element/mscoree.dll"));
        Assert.Equal([new DependencyIssue("mscoree.dll", "elementclient.exe", "Wrong DLL architecture", false)], ClientDependencies.Check(exe, root, system).Issues);

        // A local DLL whose import names a path is reported, not thrown out of the whole check.
        byte[] malformed = File.ReadAllBytes(exe), name = Encoding.ASCII.GetBytes("mscoree.dll\0");
        // "ms/" overwrites the first three bytes of the import name, which becomes "ms/oree.dll",
        // a path. The file is then placed locally as mscoree.dll.
        Encoding.ASCII.GetBytes("ms/").CopyTo(malformed, malformed.AsSpan().IndexOf(name));
        File.WriteAllBytes(Path.Combine(root, "element/mscoree.dll"), malformed);
        Assert.Equal([new DependencyIssue("mscoree.dll", "elementclient.exe", "Unreadable DLL", false)], ClientDependencies.Check(exe, root, system).Issues);
    }

    [Fact]
    public void UninstallRefusesTheProfileFolderAndDeletesOnlyWhatWasConfirmed()
    {
        Assert.Throws<IOException>(() => InstallationFiles.Inspect(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
        string client = Path.Combine(root, "JD");
        Write("JD/element/elementclient.exe", [1]); Write("JD/element/userdata/SystemSettings.ini", [2]);
        var plan = InstallationFiles.Inspect(client);
        string late = Write("JD/element/screenshot.png", [3]);
        // The plan is a snapshot: a file added after Inspect makes Remaining throw.
        Assert.Throws<IOException>(() => InstallationFiles.Remaining(plan));
        File.Delete(late);

        InstallationFiles.Delete(InstallationFiles.Remaining(plan), Quiet, CancellationToken.None);
        // Directories go too, so nothing of the client folder is left.
        Assert.False(Directory.Exists(client));
    }

    [Fact]
    public async Task MoveCopiesAndVerifiesThenRemovesTheSource()
    {
        string source = Path.Combine(root, "JD"), target = Path.Combine(root, "New", "JD");
        Write("JD/element/elementclient.exe", [1, 2]); Write("JD/element/gfx.pck", [3]); Directory.CreateDirectory(Path.Combine(source, "element/empty"));
        await InstallationFiles.Move(InstallationFiles.Inspect(source), target, Quiet, CancellationToken.None);

        Assert.False(Directory.Exists(source));
        Assert.Equal([1, 2], File.ReadAllBytes(Path.Combine(target, "element/elementclient.exe")));
        Assert.Equal([3], File.ReadAllBytes(Path.Combine(target, "element/gfx.pck")));
        // Empty directories are moved as well.
        Assert.True(Directory.Exists(Path.Combine(target, "element/empty")));
    }

    [Fact]
    public async Task MoveRemovesItsCopyAndKeepsTheSourceWhenTheSourceChangesMeanwhile()
    {
        string source = Path.Combine(root, "JD"), target = Path.Combine(root, "New", "JD");
        Write("JD/element/elementclient.exe", [1, 2]);
        var plan = InstallationFiles.Inspect(source);
        // The progress callback writes into the source during the move, so the move finds it
        // changed.
        var touch = new InstallationFiles.ForwardProgress(_ => File.WriteAllBytes(Path.Combine(source, "element/new.txt"), [9]));

        await Assert.ThrowsAsync<IOException>(() => InstallationFiles.Move(plan, target, touch, CancellationToken.None));
        // The copy is removed and the source keeps its files.
        Assert.False(Directory.Exists(target));
        Assert.Equal([1, 2], File.ReadAllBytes(Path.Combine(source, "element/elementclient.exe")));
    }

    [Fact]
    public void NewsPageGivesItsItemsAsPlainText()
    {
        const string url = "https://news.example/launcher.php";
        string html = "<div><b class=\"news_titty\">Server &amp; maintenance</b>\n <span class=\"date\">2026-01-02</span><p>Line one<br>Line two</p><script>track()</script>"
            + "<b class='news_titty'>Patch 1521</b><span>2026-01-05</span><div>Fixed <i>x</i> &lt;y&gt;</div></div>";

        // Tags and scripts are dropped, <br> becomes a newline and entities are decoded. Titles
        // match with either quote style, and the date comes from the next span.
        Assert.Equal([new PlatformNews("2026-01-02", "Server & maintenance", url, "Line one\nLine two"), new PlatformNews("2026-01-05", "Patch 1521", url, "Fixed x <y>")],
            LauncherNews.Parse(html, url));
    }

    [Fact]
    public async Task AssistantCatalogIsReadFromAClientBundle()
    {
        string bundle = Path.Combine(root, "element/Res/en-US/pack"), client = Path.Combine(root, "element/elementclient64.exe");
        string seed = Path.Combine(root, "seed.pck");
        PckInventory.For("jd-reborn").CreateEmpty(seed);
        async Task Pack(string name, Dictionary<string, string> entries)
        {
            string built = Path.Combine(root, Guid.NewGuid().ToString("N") + ".pkx");
            using (var empty = new AngelicaArchive(seed, "jd-reborn")) await empty.Rebuild(built, entries, CancellationToken.None);
            // Each bundle is a one-byte .cfg file with the built archive beside it as .pkx.
            Write("element/Res/en-US/pack/" + name + ".cfg", [0]);
            File.Copy(built, Path.Combine(bundle, name + ".pkx"), true);
        }
        string text = "\"Attribute\"\r\n";
        // The text is stored as UTF-16 under the bundle name plus ".cfg".
        await Pack("item_desc.txt", new() { ["item_desc.txt.cfg"] = Write("desc.raw", Encoding.Unicode.GetBytes(text)), ["icons/a.dds"] = Write("icon.raw", [1]) });
        Assert.Equal(text, await JdAssistantCatalogResources.ReadClient(client, "item_desc.txt"));

        // A client update that replaces the archive is read anew, and every later read keeps it.
        string updated = "\"Attribute\"\r\n\"Defence\"\r\n";
        await Pack("item_desc.txt", new() { ["item_desc.txt.cfg"] = Write("desc2.raw", Encoding.Unicode.GetBytes(updated)) });
        Assert.Equal(updated, await JdAssistantCatalogResources.ReadClient(client, "item_desc.txt"));
        Assert.Equal(updated, await JdAssistantCatalogResources.ReadClient(client, "item_desc.txt"));

        // A bundle without the entry and a client without the language folder give no text.
        await Pack("buff_str.txt", new() { ["icons/b.dds"] = Write("icon2.raw", [2]) });
        // A missing entry gives an empty string, not null.
        Assert.Equal("", await JdAssistantCatalogResources.ReadClient(client, "buff_str.txt"));
        Assert.Equal("", await JdAssistantCatalogResources.ReadClient(Path.Combine(root, "other/elementclient64.exe"), "item_desc.txt"));
    }
}
