using System.Security.Cryptography;
using Lanvevex.Tests.Support;
using Lanvevex.Updates;
using Xunit;
using static Lanvevex.Tests.Support.ReleaseFixture;

namespace Lanvevex.Tests;

/// <summary>
/// Runs the built update helper as its own process on temp folders. The tests share one collection
/// because the helper refuses to work while another "LANVEVEX Launcher" process is alive.
/// </summary>
[Collection(nameof(UpdateHelperTests))]
public sealed class UpdateHelperTests : IDisposable
{
    readonly ReleaseFixture fx = new();
    public void Dispose() => fx.Dispose();

    [Fact]
    public void HelperAppliesSignedReleaseConfirmedByNewLauncher()
    {
        fx.SignRelease("1.0.1");
        // Exit code 0 together with the result text marks a confirmed update.
        Assert.Equal((0, "Updated to 1.0.1"), (fx.Run(fx.Plan("1.0.0")), fx.Result));
        Assert.Equal(Fingerprint(fx.Staging), Fingerprint(fx.Install));
        // No journal is left pending once the new launcher has confirmed.
        Assert.False(UpdateTransaction.Pending(fx.Install));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void HelperRestoresCrashedSwapAndRestartsOldLauncher(bool recoverFlag)
    {
        string old = Fingerprint(fx.Install);
        string crashed = fx.CrashMidSwap();
        Assert.NotEqual(old, Fingerprint(crashed));
        Assert.True(UpdateTransaction.Pending(crashed));

        // Recovery runs either through --recover with the install path or through a plan with
        // recover set.
        int code = recoverFlag ? fx.Run("--recover", crashed) : fx.Run(fx.Plan("1.0.0", recover: true, install: crashed));

        Assert.Equal(0, code);
        Assert.Equal(old, Fingerprint(crashed));
        Assert.False(UpdateTransaction.Pending(crashed));
        // Only the plan route restarts the old launcher with --update-failed. The flag route
        // passes no arguments, which logs "old ".
        WaitForLaunch(crashed, recoverFlag ? "old " : "old --update-failed");
    }

    [Fact]
    public void AssistantRuntimeCachesVerifiedReleaseFilesAndCatalogsOnly()
    {
        // Of these, only buff_str.txt and icon.png should reach the cache. Notes, readme, the
        // updater and the workspace backup are left out.
        foreach (var file in new[] { "Assets/Buffs/buff_str.txt", "Assets/Buffs/notes.txt", "readme.txt", "Assets/icon.png",
                     "updater/LANVEVEX Updater.dll", ".lanvevex-self-update/backup/LANVEVEX Launcher.dll" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(fx.Install, file))!);
            File.WriteAllText(Path.Combine(fx.Install, file), file);
        }
        string cacheRoot = Path.Combine(fx.Root, "cache");

        string launcher = AssistantRuntime.Prepare(fx.Install, cacheRoot);

        string cache = Path.GetDirectoryName(launcher)!;
        Assert.Equal(new[] { "Assets/Buffs/buff_str.txt", "Assets/icon.png", Dll, Exe, "launcher-update.json" },
            Directory.EnumerateFiles(cache, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(cache, f).Replace('\\', '/')).Order(StringComparer.Ordinal));
        Assert.Equal(Fingerprint(fx.Install), Fingerprint(cache));
        // A second call with an unchanged install returns the same launcher path.
        Assert.Equal(launcher, AssistantRuntime.Prepare(fx.Install, cacheRoot));
        File.AppendAllText(Path.Combine(cache, "Assets/Buffs/buff_str.txt"), "tampered");
        // A cache file that no longer matches is refused, not silently reused.
        Assert.Throws<IOException>(() => AssistantRuntime.Prepare(fx.Install, cacheRoot));
    }

    [Theory]
    [InlineData("repeated", "Downgrade/repeated update rejected.")]
    [InlineData("older", "Downgrade/repeated update rejected.")]
    [InlineData("stale plan", "Release is not newer than the installed launcher.")]
    [InlineData("foreign key", "Release signature is invalid.")]
    [InlineData("tampered staging", "Release file failed verification: " + Exe)]
    public void HelperRefusesReleaseWithoutTouchingInstall(string fault, string reason)
    {
        // "repeated" gives a plan version equal to the release, and "older" gives one above it.
        // "stale plan" claims 1.0.0 while the dll copied below is already 1.0.1.
        string plan = fx.Plan(fault switch { "repeated" => "1.0.1", "older" => "1.0.2", _ => "1.0.0" });
        if (fault == "stale plan") File.Copy(Path.Combine(fx.Staging, Dll), Path.Combine(fx.Install, Dll), true);
        using var foreign = RSA.Create(2048);
        fx.SignRelease("1.0.1", fault == "foreign key" ? foreign : null);
        if (fault == "tampered staging") File.AppendAllText(Path.Combine(fx.Staging, Exe), "# tampered\n");
        string before = Fingerprint(fx.Install);

        Assert.Equal(1, fx.Run(plan));

        Assert.Contains(reason, fx.Result);
        Assert.Equal(before, Fingerprint(fx.Install));
        // A refused release never creates the workspace.
        Assert.False(Directory.Exists(UpdateTransaction.Workspace(fx.Install)));
    }

    [Fact]
    public void HelperRollsBackLauncherThatExitsWithoutConfirming()
    {
        // This launcher never writes the confirmation file.
        Script(Path.Combine(fx.Staging, Exe), SilentLauncher);
        var manifest = fx.SignRelease("1.0.1");
        string old = Fingerprint(fx.Install);

        Assert.Equal(1, fx.Run(fx.Plan("1.0.0")));

        Assert.Contains("Updated launcher did not confirm startup.", fx.Result);
        Assert.EndsWith("Previous version restored.", fx.Result);
        Assert.Equal(old, Fingerprint(fx.Install));
        Assert.False(UpdateTransaction.Pending(fx.Install));
        // The marker holds the package hash, and Check then refuses to offer that release again.
        Assert.Equal(manifest.Sha256, File.ReadAllText(Path.Combine(fx.Install, ".lanvevex-failed-release")));
        WaitForLaunch(fx.Install, "old --update-failed");
    }

    [Fact]
    public void RestoreStopsAtDamagedBackupBeforeChangingAnyFile()
    {
        string crashed = fx.CrashMidSwap();
        // The dll is the second journal entry, so an early stop leaves the already swapped exe alone.
        File.AppendAllText(Path.Combine(UpdateTransaction.Workspace(crashed), "backup", Dll), "damaged");
        string before = Fingerprint(crashed);

        Assert.Throws<IOException>(() => UpdateTransaction.Restore(crashed));

        // An early stop leaves the files as they were and the journal still pending, so recovery
        // can run again.
        Assert.Equal(before, Fingerprint(crashed));
        Assert.True(UpdateTransaction.Pending(crashed));
    }
}
