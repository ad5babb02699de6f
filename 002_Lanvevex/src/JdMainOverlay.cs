#nullable enable
namespace Lanvevex;
using System;
using System.IO;

/// <summary>The overlay process host started by --jd-main-overlay.</summary>
public sealed partial class JdMainOverlay : IDisposable
{
    static readonly object gate = new();

    /// <summary>
    /// Appends one timestamped line to jd-main-overlay.log in the launcher's log folder; logging
    /// failures are swallowed.
    /// </summary>
    public static void Log(string text)
    {
        try
        {
            lock (gate)
            {
                Directory.CreateDirectory(CrashLog.Folder);
                File.AppendAllText(Path.Combine(CrashLog.Folder, "jd-main-overlay.log"), $"{DateTime.UtcNow:O} {text}{Environment.NewLine}");
            }
        }
        catch { }
    }

    public static void LogException(string source, Exception error) => Log(source + ": " + error);
}
