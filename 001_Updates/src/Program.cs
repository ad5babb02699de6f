/*
 * Runs the launcher self-update as a separate helper process. With --recover and a path, it
 * restores the previous version under the install lock and restarts the launcher. Otherwise it
 * reads an update plan and, unless the plan asks for recovery, verifies the signed release and
 * staged files. It then waits for its parent launcher to exit and migrates or refuses other
 * launcher instances. Next it applies the staged files and confirms once the new launcher reports
 * the right version. On failure it stops the new launcher, rolls back, writes result.txt and,
 * where possible, restarts the launcher in failed mode.
 */
using Lanvevex.Updates;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // changed means files are applied but not yet confirmed; the catch block uses it to decide
        // whether to restore and record the failed release.
        string? install = null, job = null;
        var changed = false;
        // parentExited keeps the failure path from starting a second launcher while the original
        // may still be running.
        var parentExited = false;
        Process? child = null;
        ReleaseManifest? manifest = null;
        try
        {
            if (args.Length == 2 && args[0] == "--recover")
            {
                install = Path.GetFullPath(args[1]);
                // The lock file is opened with no sharing, so a second helper on the same install
                // fails here; the lock is held until the method returns.
                using var _ = Acquire(install);
                UpdateTransaction.Restore(install);
                StartLauncher(install);
                return 0;
            }
            if (args.Length != 1) throw new ArgumentException("Expected update plan file.");
            var plan = Path.GetFullPath(args[0]);
            Release.CheckLinks(plan);
            job = Path.GetDirectoryName(plan);
            var p = JsonSerializer.Deserialize<UpdatePlan>(File.ReadAllText(plan)) ?? throw new IOException("Invalid update plan.");
            install = Path.GetFullPath(p.InstallDirectory);
            if (!File.Exists(Path.Combine(install,"LANVEVEX Launcher.exe"))) throw new IOException("Launcher installation was not found.");
            using var _new = Acquire(install);
            var staged = Path.Combine(job!,"staging");
            // A recovery plan skips the signature and version checks because it only restores and
            // restarts.
            if (!p.Recover)
            {
                var cfg = JsonSerializer.Deserialize<UpdateConfiguration>(File.ReadAllText(Path.Combine(install,"launcher-update.json"))) ?? throw new IOException("Update trust configuration is missing.");
                manifest = Release.Verify(File.ReadAllText(Path.Combine(job!,"release.json")),cfg.PublicKeyPem,cfg.Channel);
                // The signed version must be newer than both the plan's current version and the
                // installed assembly, and the staged assembly must match it exactly; a signed
                // 2.1.0 over an installed 2.1.0 is rejected.
                if (Release.VersionOf(manifest.Version)<=Release.VersionOf(p.CurrentVersion)) throw new IOException("Downgrade/repeated update rejected.");
                var currentVersion = AssemblyName.GetAssemblyName(Path.Combine(install,"LANVEVEX Launcher.dll")).Version!;
                if (Release.VersionOf(manifest.Version)<=currentVersion) throw new IOException("Release is not newer than the installed launcher.");
                Release.VerifyFiles(staged,manifest);
                if (AssemblyName.GetAssemblyName(Path.Combine(staged,"LANVEVEX Launcher.dll")).Version!=Release.VersionOf(manifest.Version)) throw new IOException("Package assembly version does not match the signed release.");
            }
            try
            {
                using var parent = Process.GetProcessById(p.ParentPid);
                var started = parent.StartTime.ToUniversalTime();
                if(started.Ticks!=p.ParentStartedUtcTicks || !string.Equals(parent.MainModule?.FileName,Path.Combine(install,"LANVEVEX Launcher.exe"),StringComparison.OrdinalIgnoreCase)) throw new IOException("Launcher process identity changed.");
                // helper-ready is written when the parent's identity matches or the parent is
                // already gone; a mismatch throws first and leaves it unwritten.
                File.WriteAllText(Path.Combine(job!,"helper-ready"),"ready");
                // WaitAsync throws TimeoutException after 60 seconds, so the failure path runs
                // with parentExited still false.
                await parent.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
            }
            catch(ArgumentException){File.WriteAllText(Path.Combine(job!,"helper-ready"),"ready");}
            parentExited = true;
            // Instances from other folders and assistants that migrate are skipped; any other
            // instance from this install aborts the update.
            foreach(var process in Process.GetProcessesByName("LANVEVEX Launcher"))
            {
                using(process)
                {
                    try
                    {
                        if(!string.Equals(LegacyAssistantMigration.ImagePath(process),Path.Combine(install,"LANVEVEX Launcher.exe"),StringComparison.OrdinalIgnoreCase))continue;
                        if(await LegacyAssistantMigration.TryMigrate(process,install))continue;
                        throw new IOException("Another launcher window is still running. Close it and retry the update.");
                    }
                    catch(ArgumentException){continue;}
                    catch(System.ComponentModel.Win32Exception){if(!process.HasExited)throw new IOException("Cannot verify that other launcher instances are closed.");continue;}
                }
            }
            if (p.Recover)
            {
                UpdateTransaction.Restore(install);
                StartLauncher(install, failed: true);
                return 0;
            }
            // A transaction left pending by an earlier run is restored before the new files are
            // applied.
            if(UpdateTransaction.Pending(install!))UpdateTransaction.Restore(install!);
            UpdateTransaction.Apply(install, staged, manifest);
            changed = true;
            string ready = Path.Combine(job!,"ready");
            // A stale ready file is deleted so that only the restarted launcher's confirmation
            // counts.
            if(File.Exists(ready))File.Delete(ready);
            child = StartLauncher(install,ready);
            var deadline=DateTime.UtcNow.AddSeconds(45);
            while(!File.Exists(ready)&&DateTime.UtcNow<deadline&&!child.HasExited)await Task.Delay(250);
            if(!File.Exists(ready))throw new IOException("Updated launcher did not confirm startup.");
            // The ready file's text is parsed as a version and must equal the signed release
            // version.
            if(Release.VersionOf(File.ReadAllText(ready))!=Release.VersionOf(manifest!.Version))throw new IOException("Startup confirmation came from the wrong launcher version.");
            // changed is cleared only after Confirm, so a failure inside Confirm still rolls back.
            UpdateTransaction.Confirm(install);
            changed = false;
            File.WriteAllText(Path.Combine(job!,"result.txt"),"Updated to "+manifest!.Version);
            return 0;
        }
        catch(Exception ex)
        {
            // Asks the new launcher to close, kills it after 5 seconds and waits, so it has exited
            // before the restore below.
            if(child!=null&&!child.HasExited)
            {
                child.CloseMainWindow();
                if(!child.WaitForExit(5000))child.Kill();
                child.WaitForExit();
            }
            if(install!=null&&manifest!=null&&changed)
            {
                // Failures while recording the failed release's hash are swallowed so they do not
                // replace the original error.
                try{File.WriteAllText(Path.Combine(install,".lanvevex-failed-release"),manifest.Sha256);}catch{}
            }
            var message="Launcher update failed: "+ex;
            if(install!=null&&changed)
            {
                try{UpdateTransaction.Restore(install);message+=" Previous version restored.";}
                catch(Exception recovery){message+=" Recovery required: "+recovery.Message;}
            }
            if(job!=null)
            {
                try{File.WriteAllText(Path.Combine(job,"result.txt"),message);}catch{}
            }
            // The launcher restarts only if the original has exited and no transaction is still
            // pending, that is, the restore worked or nothing was applied.
            if(install!=null&&parentExited&&!UpdateTransaction.Pending(install))
            {
                try{StartLauncher(install, failed: true);}catch{}
            }
            return 1;
        }
        finally { child?.Dispose(); }
    }
    /// <summary>
    /// Callers keep the returned stream open with using for as long as they need exclusive access
    /// to the install.
    /// </summary>
    private static FileStream Acquire(string install)
    {
        var path = Path.Combine(install,".lanvevex-self-update.lock");
        Release.CheckLinks(path);
        return new FileStream(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
    }
    private static Process StartLauncher(string install, string? acknowledgment = null, bool failed = false) =>
        LauncherRestart.Start(install,acknowledgment,failed);
}
