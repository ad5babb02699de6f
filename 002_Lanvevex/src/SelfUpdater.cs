using System.Diagnostics;
using System.Text.Json;
using Lanvevex.Updates;

namespace Lanvevex;

/// <summary>
/// The launcher's side of a self-update: checks the signed feed, stages a release in a job folder
/// under SelfUpdates and hands it to the helper in updater/. The install folder defaults to the
/// running launcher's.
/// </summary>
public static class SelfUpdater
{
    public static Version CurrentVersion => typeof(SelfUpdater).Assembly.GetName().Version!;
    public static string InstallDirectory => AppContext.BaseDirectory;
    static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANVEVEX", "Launcher", "SelfUpdates");

    /// <summary>Started by the helper with --update-ack &lt;file&gt;: the version goes into the file through a temp file, since the helper reads it as soon as it exists.</summary>
    public static bool AcknowledgeStartup()
    {
        var args = Environment.GetCommandLineArgs();
        int i = Array.IndexOf(args, "--update-ack");
        if (i < 0 || i + 1 >= args.Length) return false;
        File.WriteAllText(args[i + 1] + ".tmp", CurrentVersion.ToString());
        File.Move(args[i + 1] + ".tmp", args[i + 1], true);
        return true;
    }

    /// <summary>Null when the install has no launcher-update.json.</summary>
    public static UpdateConfiguration? Configuration(string? install = null)
    {
        string path = Path.Combine(install ?? InstallDirectory, "launcher-update.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<UpdateConfiguration>(File.ReadAllText(path)) : null;
    }

    /// <summary>The signed release when it is newer than this launcher and not the one the helper recorded as failed; location is the fetched release.json.</summary>
    public static async Task<(ReleaseManifest manifest, string location)?> Check(UpdateConfiguration config, CancellationToken ct, HttpMessageHandler? handler = null, string? install = null)
    {
        string location = Path.Combine(Folder, "release.json"), failed = Path.Combine(install ?? InstallDirectory, ".lanvevex-failed-release");
        using (var network = new ClientInstaller(handler)) await network.Download(config.ManifestUrl, location, "", new Progress<TransferProgress>(), ct);
        var manifest = Release.Verify(File.ReadAllText(location), config.PublicKeyPem, config.Channel);
        if (Release.VersionOf(manifest.Version) <= CurrentVersion || File.Exists(failed) && File.ReadAllText(failed) == manifest.Sha256) return null;
        return (manifest, location);
    }

    /// <summary>Downloads and unpacks the package into a new job folder's staging, keeps the signed release beside it and returns the plan for this process.</summary>
    public static async Task<string> Prepare(ReleaseManifest manifest, string location, IProgress<TransferProgress> progress, CancellationToken ct, HttpMessageHandler? handler = null, string? install = null)
    {
        // The package keeps one name, so a paused download resumes from its partial file.
        string package = Path.Combine(Folder, "package.zip"), job = Path.Combine(Folder, Guid.NewGuid().ToString("N")), staging = Path.Combine(job, "staging");
        using (var network = new ClientInstaller(handler)) await network.Download(manifest.Url, package, manifest.Sha256, progress, ct, manifest.Size);
        await ClientInstaller.Extract(package, staging, progress, ct);
        Release.VerifyFiles(staging, manifest);
        File.Copy(location, Path.Combine(job, "release.json"));
        return Plan(job, install ?? InstallDirectory, false);
    }

    /// <summary>A plan that has the helper restore the pending journal of this install.</summary>
    public static string PrepareRecovery() => Plan(Path.Combine(Folder, Guid.NewGuid().ToString("N")), InstallDirectory, true);

    static string Plan(string job, string install, bool recover)
    {
        using var self = Process.GetCurrentProcess();
        string plan = Path.Combine(job, "plan.json");
        Release.AtomicJson(plan, new UpdatePlan(install, CurrentVersion.ToString(), self.Id, self.StartTime.ToUniversalTime().Ticks, recover));
        return plan;
    }

    /// <summary>Starts the helper of the plan's install and returns once it has taken over (helper-ready); fails if it exits first.</summary>
    public static async Task Handoff(string plan)
    {
        string install = JsonSerializer.Deserialize<UpdatePlan>(File.ReadAllText(plan))!.InstallDirectory, ready = Path.Combine(Path.GetDirectoryName(plan)!, "helper-ready");
        var start = new ProcessStartInfo(Path.Combine(install, "updater", "LANVEVEX Updater.exe")) { UseShellExecute = false };
        start.ArgumentList.Add(plan);
        using var helper = Process.Start(start) ?? throw new IOException("Could not start the update helper.");
        // A helper that writes helper-ready and exits at once still counts as started.
        while (!File.Exists(ready))
        {
            if (helper.HasExited && !File.Exists(ready)) throw new IOException("The update helper stopped before taking over. See SelfUpdates result logs.");
            await Task.Delay(100);
        }
    }
}
