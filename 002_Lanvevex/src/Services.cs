/*
 * Holds a process-wide update-retry block flag and builds the launch metrics payload. The flag is
 * written with interlocked exchanges and read volatilely, so any thread sees the latest Block or
 * Reset. Create combines a device GUID, a fresh session GUID, game and launcher versions,
 * language, OS details and the first suitable adapter's MAC address.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;

namespace Lanvevex;

public static class LauncherUpdateRetry
{
    /// <summary>
    /// 0 means not blocked and 1 means blocked.
    /// </summary>
    private static int blocked;

    public static bool IsBlocked => Volatile.Read(in blocked) != 0;

    public static void Block()
    {
        Interlocked.Exchange(ref blocked, 1);
    }

    public static void Reset()
    {
        Interlocked.Exchange(ref blocked, 0);
    }
}

public static class LaunchMetrics
{
    public static object Create(string folder, GameProfile game, string root, string language, int runningClients = 0)
    {
        Guid device = DeviceIdentity.Get(folder);
        string mac = null;
        try
        {
            // Adapters are sorted by Id so repeated calls pick the same one, and only six-byte
            // non-zero addresses count, written as colon-separated uppercase hex pairs.
            mac = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211)
                .OrderBy(n => n.Id, StringComparer.Ordinal)
                .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                .Where(a => a.Length == 6 && a.Any(b => b != 0))
                .Select(a => string.Join(":", a.Select(b => b.ToString("X2"))))
                .FirstOrDefault();
        }
        catch (NetworkInformationException)
        {
        }

        return new
        {
            clientPid = runningClients,
            gameLimit = GameLibrary.ClientLimit(game),
            sessionId = Guid.NewGuid().ToString("D"),
            deviceId = device.ToString("D"),
            game.Id,
            gameVersion = GameCatalog.Version(game, root).Split(' ')[0],
            launcherVersion = SelfUpdater.CurrentVersion.ToString(),
            language = language ?? L.Code,
            os = Environment.OSVersion.Version.ToString(),
            architecture = RuntimeInformation.OSArchitecture.ToString(),
            mac = mac
        };
    }
}
