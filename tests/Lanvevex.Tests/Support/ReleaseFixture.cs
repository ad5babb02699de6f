using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lanvevex.Updates;
using Xunit;

namespace Lanvevex.Tests.Support;

/// <summary>A temp install (launcher 1.0.0) and job folder whose staging holds launcher 1.0.1, plus the built helper to run on them.</summary>
public sealed class ReleaseFixture : IDisposable
{
    public const string Exe = "LANVEVEX Launcher.exe", Dll = "LANVEVEX Launcher.dll";
    // Stand-ins for the launcher: each logs "<old|new> <args>" to launched.txt beside itself and exits at once.
    public const string OldLauncher = "echo \"old $*\" >> \"$(dirname \"$0\")/launched.txt\"";
    public const string SilentLauncher = "echo \"new $*\" >> \"$(dirname \"$0\")/launched.txt\"";
    /// <summary>
    /// Confirms only when started as "--update-ack &lt;path&gt;". It writes to a .tmp file and then
    /// moves it, so a reader never sees a partial file.
    /// </summary>
    const string ConfirmingLauncher = SilentLauncher + "\n[ \"$1\" = --update-ack ] && printf 1.0.1 > \"$2.tmp\" && mv \"$2.tmp\" \"$2\"";

    /// <summary>
    /// A fresh GUID per fixture keeps concurrent or leftover runs apart.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "lanvevex-" + Guid.NewGuid().ToString("N"));
    public string Install => Path.Combine(Root, "install");
    public string Job => Path.Combine(Root, "job");
    public string Staging => Path.Combine(Job, "staging");
    public string Result => File.Exists(Path.Combine(Job, "result.txt")) ? File.ReadAllText(Path.Combine(Job, "result.txt")) : "(no result.txt)";
    readonly RSA key = RSA.Create(2048);

    public ReleaseFixture()
    {
        Directory.CreateDirectory(Install);
        Directory.CreateDirectory(Staging);
        // The two releases differ in the dll's assembly version. The exe is a shell script in
        // both.
        Assembly(Path.Combine(Install, Dll), "1.0.0.0");
        Script(Path.Combine(Install, Exe), OldLauncher);
        Assembly(Path.Combine(Staging, Dll), "1.0.1.0");
        Script(Path.Combine(Staging, Exe), ConfirmingLauncher);
        File.WriteAllText(Path.Combine(Install, "launcher-update.json"),
            JsonSerializer.Serialize(new UpdateConfiguration("https://example.invalid/release.json", key.ExportSubjectPublicKeyInfoPem(), "beta")));
    }

    public static void Assembly(string path, string version)
    {
        // A real assembly carrying only a name and version, so a version read from the dll gives
        // 1.0.0 or 1.0.1.
        var builder = new PersistedAssemblyBuilder(new AssemblyName("LANVEVEX Launcher") { Version = Version.Parse(version) }, typeof(object).Assembly);
        builder.DefineDynamicModule("LANVEVEX Launcher");
        builder.Save(path);
    }

    public static void Script(string path, string body)
    {
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        // Outside Windows the script must be executable to run as the launcher.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
    }

    /// <summary>
    /// Two file hashes joined, so equal fingerprints mean both the exe and the dll match.
    /// </summary>
    public static string Fingerprint(string dir) => Release.Hash(Path.Combine(dir, Exe)) + Release.Hash(Path.Combine(dir, Dll));

    /// <summary>The manifest of the staged files (exe first), unsigned.</summary>
    public ReleaseManifest Manifest(string version) => new("LANVEVEX Launcher", "beta", version, "https://example.invalid/launcher.zip", 1, new string('C', 64),
        new[] { Exe, Dll }.Select(f => new ReleaseFile(f, new FileInfo(Path.Combine(Staging, f)).Length, Release.Hash(Path.Combine(Staging, f)))).ToArray());

    /// <summary>Writes release.json for the staged files, signed with the configured key unless another signer is given.</summary>
    public ReleaseManifest SignRelease(string version, RSA? signer = null)
    {
        var manifest = Manifest(version);
        File.WriteAllText(Path.Combine(Job, "release.json"), Sign(manifest, signer));
        return manifest;
    }

    /// <summary>The signed release document for the manifest.</summary>
    public string Sign(ReleaseManifest manifest, RSA? signer = null)
    {
        string payload = JsonSerializer.Serialize(manifest);
        // The signature is over the exact payload string, which SignedRelease stores as-is, so a
        // verifier needs no re-serialization.
        string signature = Convert.ToBase64String((signer ?? key).SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        return JsonSerializer.Serialize(new SignedRelease(payload, signature));
    }

    /// <summary>Writes the plan; its parent pid does not exist, so the helper proceeds at once.</summary>
    public string Plan(string currentVersion, bool recover = false, string? install = null)
    {
        string path = Path.Combine(Job, "plan.json");
        // The parent pid int.MaxValue is not a running process.
        File.WriteAllText(path, JsonSerializer.Serialize(new UpdatePlan(install ?? Install, currentVersion, int.MaxValue, 0, recover)));
        return path;
    }

    /// <summary>A copy of the install taken by Apply right after its first swap: new exe, old dll, pending journal.</summary>
    public string CrashMidSwap()
    {
        string snapshot = Path.Combine(Root, "crashed");
        // The snapshot is copied inside the callback, before the throw, so it keeps the mid-swap
        // state whatever Apply does after the IOException.
        Assert.Throws<IOException>(() => UpdateTransaction.Apply(Install, Staging, Manifest("1.0.1"), _ =>
        {
            foreach (var file in Directory.EnumerateFiles(Install, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(snapshot, Path.GetRelativePath(Install, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target);
            }
            throw new IOException("crash");
        }));
        return snapshot;
    }

    public int Run(params string[] args)
    {
        // Uses the host named by DOTNET_HOST_PATH when it is set, and otherwise dotnet from PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "LANVEVEX Updater.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var helper = Process.Start(start)!;
        // Kill(true) takes the whole tree, including any launcher the helper started.
        if (!helper.WaitForExit(60_000)) { helper.Kill(true); throw new TimeoutException("Update helper did not exit."); }
        return helper.ExitCode;
    }

    /// <summary>Waits until the launcher in dir has logged the line.</summary>
    public static void WaitForLaunch(string dir, string line)
    {
        string log = Path.Combine(dir, "launched.txt");
        // Polls every 100 ms for up to 30 s. The scripts append lines, so earlier launches stay in
        // the log.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; Thread.Sleep(100))
            if (File.Exists(log) && File.ReadAllLines(log).Contains(line)) return;
        Assert.Fail($"Launcher never logged '{line}'; log: " + (File.Exists(log) ? File.ReadAllText(log) : "(none)"));
    }

    public void Dispose()
    {
        key.Dispose();
        // A file still held open can make the delete fail. The IOException is ignored so it does
        // not fail the test.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
