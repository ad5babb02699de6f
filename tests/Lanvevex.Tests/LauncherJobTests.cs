using Lanvevex;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

// NotificationPreferences lives under LocalApplicationData, which these tests point at a temporary
// folder; nothing else may run meanwhile.
[CollectionDefinition("Launcher data folder", DisableParallelization = true)]
public class LauncherDataFolder;

[Collection("Launcher data folder")]
public class LauncherJobTests : IDisposable
{
    readonly string temp = Directory.CreateTempSubdirectory("lanvevex-jobs-").FullName;
    readonly string? dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    const string GameToken = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    /// <summary>
    /// .NET on Unix derives LocalApplicationData from XDG_DATA_HOME. The previous value is kept to
    /// be restored in Dispose.
    /// </summary>
    public LauncherJobTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(temp, "data"));
    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        Directory.Delete(temp, true);
    }

    // Languages are left out: GameLanguages reads L.Languages, whose statics are WPF types.
    [Fact]
    public void PreparePutsTheAccountOnlyOnAPasswordGamesCommandLine()
    {
        string folder = Path.Combine(Path.GetPathRoot(Path.GetTempPath())!, "Games", "Seiya", "element", "bin");
        var jd = GameLaunch.Prepare(GameCatalog.Defaults.Single(g => g.Id == "jd-reborn"), Path.Combine(folder, "elementclient64.exe"), "Hero", GameToken);
        var seiya = GameLaunch.Prepare(GameCatalog.Defaults.Single(g => g.Id == "seiya-reborn"), Path.Combine(folder, "seiya.exe"), "Hero", GameToken);

        // The token is passed as the password argument, and the working directory is the
        // executable's folder.
        Assert.Equal(["game:cpw", "console:1", "server:testnew", "user:Hero", "pwd:" + GameToken], jd.ArgumentList);
        Assert.Equal(folder, jd.WorkingDirectory);
        // Seiya takes the account from the login bridge, never from its command line.
        Assert.Empty(seiya.ArgumentList);
        Assert.Equal(Path.Combine(folder, "seiya.exe"), seiya.FileName);
    }

    [Fact]
    public void PinLocksOutAfterTheThirdWrongEntryUntilRetryAt()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        PinRecord record = AccountPin.Create("4821");
        // The window keeps the record as JSON in Credential Manager between prompts.
        PinRecord Stored(PinRecord r) => JsonSerializer.Deserialize<PinRecord>(JsonSerializer.Serialize(r))!;
        // Each check is round-tripped through JSON, so the failure count and lockout must survive
        // serialization.
        for (int i = 0; i < 3; i++) record = Stored(AccountPin.Check(record, "0000", now).updated);

        Assert.Equal(now + TimeSpan.FromSeconds(30), record.RetryAt);
        // Still locked at 29 s even with the right PIN.
        Assert.False(AccountPin.Check(record, "4821", now + TimeSpan.FromSeconds(29)).ok);
        (bool ok, PinRecord cleared) = AccountPin.Check(record, "4821", record.RetryAt);
        Assert.True(ok);
        Assert.Equal((0, default(DateTimeOffset)), (cleared.Failures, cleared.RetryAt));
    }

    [Fact]
    public async Task PausedTransferResumesFromWhereItStopped()
    {
        string target = Path.Combine(temp, "client.part");
        byte[] source = RandomNumberGenerator.GetBytes(4096);
        var states = new List<WorkState>();
        var halfway = new TaskCompletionSource();
        using var work = new PausableWork();
        work.Changed += states.Add;
        // Each attempt continues from the bytes already written, like a resumed download.
        Task<long> run = work.Run(async ct =>
        {
            using var file = new FileStream(target, FileMode.Append);
            // Starting from file.Length lets a second attempt continue. 4096 bytes are written as
            // four 1024-byte blocks.
            for (long at = file.Length; at < source.Length; at += 1024)
            {
                ct.ThrowIfCancellationRequested();
                // The write ignores the token, so a pause can only land between whole blocks.
                await file.WriteAsync(source.AsMemory((int)at, 1024), CancellationToken.None);
                // After the second block, bytes 0–2047 are on disk. The attempt then waits until
                // Pause cancels it, which is why 2048 bytes are expected.
                if (at == 1024) { halfway.TrySetResult(); await Task.Delay(Timeout.Infinite, ct); }
            }
            return file.Length;
        }, CancellationToken.None);

        await halfway.Task;
        Assert.True(work.Pause());
        while (work.State != WorkState.Paused) await Task.Delay(10);
        Assert.Equal(2048, new FileInfo(target).Length);
        Assert.True(work.Resume());

        Assert.Equal(source.Length, await run);
        Assert.Equal(source, File.ReadAllBytes(target));
        Assert.Equal([WorkState.Running, WorkState.Pausing, WorkState.Paused, WorkState.Running, WorkState.Completed], states);
    }

    [Fact]
    public async Task NotificationSettingsSavedByTheControllerLoadOnTheNextStart()
    {
        var controller = new NoticeController();
        await controller.InitializeAsync();
        await controller.UpdatePreferencesAsync(new NotificationPreferences { GameWindows = false, GlobalNotices = false });
        await controller.CloseAsync();

        NotificationPreferences loaded = NotificationPreferences.Load();
        // Only the two settings turned off change; the rest load as true.
        Assert.Equal((true, true, false, true, false), (loaded.Enabled, loaded.LauncherWindows, loaded.GameWindows, loaded.MessageWindows, loaded.GlobalNotices));
        Assert.False(loaded.WindowsAllowed("game:jd-reborn|C:\\GAMES:1520"));
        Assert.True(loaded.WindowsAllowed("launcher:1.2.3"));
    }

    [Fact]
    public async Task SeiyaBridgeServesTheGameProcessOnceAndRefusesAnother()
    {
        string root = Path.Combine(temp, "SSORebornv3");
        // The login resource's side: the pipe is named after its client folder.
        string pipe = "LANVEVEX.SeiyaLogin." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(root).ToUpperInvariant())));
        async Task<string?> Login(bool confirm, int timeout = 5000)
        {
            using var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut);
            await client.ConnectAsync(timeout);
            string? line = await new StreamReader(client).ReadLineAsync();
            if (confirm && line != null) { await client.WriteAsync("OK\n"u8.ToArray()); await client.FlushAsync(); }
            return line;
        }

        // This process is not the game being served, so it gets nothing and the pipe stays open.
        using (var bridge = new SeiyaLoginBridge(root, "Hero", GameToken))
        {
            // A process id other than this one, so the bridge hands nothing over.
            Task<bool> serving = bridge.ServeAsync(Environment.ProcessId + 1); // any pid but this process's
            Assert.Null(await Login(false));
            Assert.False(serving.IsCompleted);
            bridge.Dispose();
            // Disposing the bridge ends a pending serve with false.
            Assert.False(await serving);
        }

        using (var bridge = new SeiyaLoginBridge(root, "Hero", GameToken))
        {
            // A second bridge for the same folder is refused while one is pending.
            Assert.Throws<SeiyaLoginPendingException>(() => new SeiyaLoginBridge(root, "Other", GameToken));
            Task<bool> serving = bridge.ServeAsync(Environment.ProcessId);
            using JsonDocument handed = JsonDocument.Parse((await Login(true))!);
            Assert.True(await serving);
            Assert.Equal(("Hero", GameToken), (handed.RootElement.GetProperty("account").GetString(), handed.RootElement.GetProperty("token").GetString()));
            // Served once: the pipe is gone.
            await Assert.ThrowsAsync<TimeoutException>(() => Login(false, 300));
        }
    }
}
