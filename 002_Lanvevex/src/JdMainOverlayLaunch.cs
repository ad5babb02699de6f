#nullable enable
namespace Lanvevex;
using System;
using System.IO;
using System.Windows;

/// <summary>Starts the in-game assistant overlay for the JD client and hosts it in its own process.</summary>
public static class JdMainOverlayLaunch
{
    static JdMainOverlay? active;
    public static bool TryRun(string[] args)
    {
        // Returns false so normal launcher startup continues; the handlers below are installed
        // only when the process runs as the overlay.
        if (args.Length == 0 || args[0] != "--jd-main-overlay") return false;
        Application.Current.DispatcherUnhandledException += (_, exceptionArgs) => JdMainOverlay.LogException("Overlay UI unhandled", exceptionArgs.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, exceptionArgs) => { if (exceptionArgs.ExceptionObject is Exception error) JdMainOverlay.LogException("Overlay runtime unhandled", error); };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, exceptionArgs) => JdMainOverlay.LogException("Overlay unobserved task", exceptionArgs.Exception);
        L.Initialize();
        // The overlay has no main window, so only an explicit Shutdown ends the process.
        Application.Current.ShutdownMode=ShutdownMode.OnExplicitShutdown;
        try
        {
            // Expects the flag, pid, UTC start ticks, executable path and an optional language, in
            // the order Start adds them.
            if (args.Length is not (4 or 5)
                || !int.TryParse(args[1],out var pid)||pid<=0
                || !long.TryParse(args[2],out var startTicks)||startTicks<=0)
                throw new ArgumentException("Invalid overlay target.");
            JdAssistantCatalogResources.Language=args.Length==5?args[4]:"en-US";
            active = new JdMainOverlay(pid,startTicks,args[3]);
            Application.Current.Exit+=(_,_)=>{active?.Dispose();active=null;};
        }
        catch(Exception error){ JdMainOverlay.Log("Could not attach: "+error.GetType().Name+" "+error.Message); Application.Current.Shutdown(1); }
        // True means the arguments were handled here, even when attaching failed and Shutdown(1)
        // was already requested.
        return true;
    }
    public static async System.Threading.Tasks.Task<string?> Start(
        GameProfile game, GameBranch branch, System.Diagnostics.Process process,
        string executable, string? language = null)
    {
        // Null means no overlay and no message for this game, branch or client file.
        if (game.Id!="jd-reborn"||branch.Id!="live"||!Path.GetFileName(executable).Equals("elementclient64.exe",StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            if (!await System.Threading.Tasks.Task.Run(()=>JdMainProfile.Allows(game.Id,branch.Id,JdMainProfile.Hash(executable)))) return null;
            var host = Environment.ProcessPath
                ?? throw new IOException("Launcher executable unavailable.");
            // A host named dotnet is an unpublished build, so no overlay is started.
            if (Path.GetFileNameWithoutExtension(host).Equals("dotnet",StringComparison.OrdinalIgnoreCase)) return "Overlay requires the published launcher.";
            long start;
            // The game's start time, as UTC ticks, is passed with the pid to name the overlay's
            // target.
            var startTime = process.StartTime; start = startTime.ToUniversalTime().Ticks;
            // The game runs elevated when its memory cannot be opened; the overlay then asks for the same rights.
            var elevated=false;
            // Opens and closes the memory handle at once; Win32 error 5 is access denied, and any
            // other failure reaches the general catch.
            try { using (new JdProcessMemory(process.Id)) { } }
            catch (System.ComponentModel.Win32Exception probeError) when (probeError.NativeErrorCode == 5) { elevated=true; }
            var prepared=await System.Threading.Tasks.Task.Run(()=>Lanvevex.Updates.AssistantRuntime.Prepare(AppContext.BaseDirectory,Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LANVEVEX","Launcher","AssistantRuntime")));
            var startInfo=new System.Diagnostics.ProcessStartInfo(prepared){UseShellExecute=true,WorkingDirectory=Path.GetDirectoryName(prepared)!};
            // Runas raises the UAC prompt; declining it throws Win32 error 1223, caught below.
            if (elevated) startInfo.Verb="runas";
            startInfo.ArgumentList.Add("--jd-main-overlay");
            startInfo.ArgumentList.Add(process.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
            startInfo.ArgumentList.Add(start.ToString(System.Globalization.CultureInfo.InvariantCulture));
            startInfo.ArgumentList.Add(Path.GetFullPath(executable));
            startInfo.ArgumentList.Add(language ?? "en-US");
            // Disposing only releases the handle; the overlay process keeps running.
            using var hostProcess=System.Diagnostics.Process.Start(startInfo) ?? throw new IOException("Overlay did not start.");
            JdMainOverlay.Log("Requested overlay for JD Main; pid="+process.Id);
            return "LANVEVEX Assistant enabled. Press End in game to show or hide it (windowed/borderless).";
        }
        catch (System.ComponentModel.Win32Exception error) when (error.NativeErrorCode == 1223) { return "Game started; overlay permission was declined."; }
        catch (Exception error) { JdMainOverlay.Log("Overlay launch failed: "+error.GetType().Name); return "Game started; character overlay unavailable. See jd-main-overlay.log."; }
    }
}
