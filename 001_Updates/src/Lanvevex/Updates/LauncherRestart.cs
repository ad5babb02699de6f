/*
 * Starts the installed launcher again with an optional update acknowledgment and failure flag, and
 * retries once elevated if the first start fails with native error 740.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace Lanvevex.Updates;

public static class LauncherRestart
{
    public static Process Start(string install, string? acknowledgment = null, bool failed = false) =>
        StartWith<Process>(install,acknowledgment,failed,Process.Start) ?? throw new IOException("Could not restart launcher.");

    /// <summary>
    /// The start function is passed in so the launch can be replaced; a null result from it becomes
    /// an IOException instead of being returned.
    /// </summary>
    public static T? StartWith<T>(string install, string? acknowledgment, bool failed, Func<ProcessStartInfo?,T?> start) where T : class
    {
        var startInfo=new ProcessStartInfo(Path.Combine(install,"LANVEVEX Launcher.exe")){WorkingDirectory=install,UseShellExecute=false};
        if(acknowledgment!=null){startInfo.ArgumentList.Add("--update-ack");startInfo.ArgumentList.Add(acknowledgment);}
        if(failed)startInfo.ArgumentList.Add("--update-failed");
        try { return start(startInfo) ?? throw new IOException("Could not restart launcher."); }
        catch(Win32Exception ex) when(ex.NativeErrorCode==740)
        {
            startInfo.UseShellExecute=true;startInfo.Verb="runas";
            return start(startInfo) ?? throw new IOException("Could not restart elevated launcher.");
        }
    }
}
