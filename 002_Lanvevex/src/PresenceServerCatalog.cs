using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Lanvevex;

/// <summary>One documented selectable game endpoint; zone is the stable server identity.</summary>
public sealed record PresenceServer(int Zone, string Name, string Host, int Port);

/// <summary>An exact game-owned TCP endpoint, without letting the game choose an executable path.</summary>
public sealed record PresenceEndpoint(string Address, int Port);

/// <summary>Reads game.exe's own server list and maps a connection back to one selectable server.</summary>
public sealed class PresenceServerCatalog
{
	readonly PresenceServer[] servers;
	readonly Dictionary<string, IPAddress[]> hosts = new(StringComparer.OrdinalIgnoreCase);
	const uint AfInet = 2, TcpEstablished = 5;
	[DllImport("iphlpapi.dll")]
	static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family, int tableClass, uint reserved);

	public PresenceServerCatalog(IEnumerable<PresenceServer> entries) => servers = [.. entries];

	public PresenceServerCatalog(string game, string executable)
	{
		var installation = Path.GetDirectoryName(executable) ?? "";
		// When the executable sits in a "bin" folder, its data lives one level up. For example,
		// G\bin\game.exe gives the root G.
		var root = string.Equals(Path.GetFileName(installation), "bin", StringComparison.OrdinalIgnoreCase)
			? Path.GetDirectoryName(installation)!
			: installation;
		var path = game == "seiya-reborn"
			? Path.Combine(root, "roleSettings", "server.xml")
			: Path.Combine(root, "userdata", "server", game == "swordsman-reborn" ? "serverlist.xml" : "serverlist.txt");
		try
		{
			// A list file that is missing or larger than 1,048,576 bytes gives an empty catalog
			// instead of an error.
			if (!File.Exists(path) || new FileInfo(path).Length > 1048576)
			{
				servers = [];
				return;
			}

			// SYJH stores serverlist.txt as UTF-16 LE after its BOM; the compatible
			// patch also contains a GBK reward file. Do not let one file choose the
			// other file's decoding, or the server names become questions marks.
			var raw = File.ReadAllBytes(path);
			string text;
			if (raw.Length >= 2 && raw[0] == 0xff && raw[1] == 0xfe)
			{ text = Encoding.Unicode.GetString(raw); }
			else
			{
				// The strict decoder throws on invalid UTF-8, and only then is code page 936
				// tried. .NET only provides 936 after the code-pages provider is registered.
				try { text = new UTF8Encoding(false, true).GetString(raw); }
				catch (DecoderFallbackException)
				{
					Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
					text = Encoding.GetEncoding(936).GetString(raw);
				}
			}
			servers = Parse(text, Path.GetExtension(path) == ".xml");
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException or ArgumentException)
		{
			servers = [];
		}
	}

	public static PresenceServer[] Parse(string text, bool xml)
	{
		var all = new List<PresenceServer>();
		if (xml)
		{
			using var stream = new StringReader(text.TrimStart('\uFEFF'));
			// A DOCTYPE throws XmlException here. The file constructor turns that into an empty
			// catalog, but direct callers of Parse receive the exception.
			using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1_048_576 });
			foreach (var server in XDocument.Load(reader).Descendants("server"))
			{
				// Zones must be 1 to 65535. A server with no valid zone or no name adds no
				// entries.
				if (!int.TryParse((string?)server.Attribute("zoneid"), out var zone) || zone is <= 0 or > 65535) continue;
				var name = (string?)server.Attribute("name");
				if (string.IsNullOrWhiteSpace(name)) continue;
				foreach (var address in server.Elements("address"))
				{
					var host = (string?)address.Attribute("ip");
					// For example, port="7000,7001" adds two entries with the same zone. A missing
					// port attribute adds none.
					if (string.IsNullOrWhiteSpace(host)) continue;
					// Seiya can publish several replicas of one visible server. They
					// share its zone; choosing the first one names the wrong instance.
					foreach (var part in ((string?)address.Attribute("port") ?? "").Split(',', StringSplitOptions.TrimEntries))
						if (int.TryParse(part, out var port) && port is > 0 and <= 65535)
							all.Add(new(zone, name, host, port));
				}
			}
		}
		else foreach (var line in text.TrimStart('\uFEFF').Split('\n'))
		{
			var fields = line.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
			// SYJH's second field groups replicas for one zone: '*'-separated ports, a colon, then the host.
			if (fields.Length >= 3 && int.TryParse(fields[2], out var zone) && zone is > 0 and <= 65535)
			{
				var colon = fields[1].IndexOf(':');
				// A second field with no colon, or with nothing before the colon, has no ports and
				// is skipped.
				if (colon < 1) continue;
				foreach (var part in fields[1][..colon].Split('*'))
					if (int.TryParse(part, out var port) && port is > 0 and <= 65535)
						all.Add(new(zone, fields[0], fields[1][(colon + 1)..], port));
			}
		}
		// Record equality drops entries where zone, name, host and port are all identical.
		return [.. all.Distinct()];
	}

	/// <summary>The name listed for a zone; replicas share it.</summary>
	public string? Name(int zone) => servers.FirstOrDefault(s => s.Zone == zone)?.Name;

	/// <summary>Reports the sole server matched by live endpoints, never an executable path claim.</summary>
	public PresenceServer? Connected(IEnumerable<PresenceEndpoint> endpoints)
	{
		var connections = endpoints.ToArray();
		var matches = new List<PresenceServer>();
		foreach (var server in servers.Where(s => connections.Any(e => e.Port == s.Port)))
		{
			// Only live ports can resolve the configured host names; avoid blocking startup DNS.
			if (!hosts.TryGetValue(server.Host, out var addresses))
			{
				try
				{
					// Literal IPs skip DNS, and a name lookup waits at most two seconds.
					// Successful results are cached for this catalog's lifetime. Failed lookups
					// are not cached, so they are retried on the next call.
					addresses = IPAddress.TryParse(server.Host, out var parsed)
						? [parsed] : Dns.GetHostAddressesAsync(server.Host).WaitAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
					hosts[server.Host] = addresses;
				}
				catch (Exception ex) when (ex is SocketException or TimeoutException)
				{
					continue;
				}
			}
			if (connections.Any(e => e.Port == server.Port
				&& IPAddress.TryParse(e.Address, out var address)
				&& addresses.Contains(address)))
				matches.Add(server);
		}
		// Replicas of one server collapse into a single match. No match, or two different servers,
		// gives null rather than a guess.
		var selected = matches.DistinctBy(s => (s.Zone, s.Name)).ToArray();
		return selected.Length == 1 ? selected[0] : null;
	}

	/// <summary>Reads one process's established IPv4 TCP endpoints from the OS table.</summary>
	public static IReadOnlyList<PresenceEndpoint> Connections(int pid)
	{
		// MIB_TCPROW_OWNER_PID ends with state | local addr/port | remote
		// addr/port | owning process id.
		const int recordSize = 24;
		var connections = new List<PresenceEndpoint>();
		var size = 0;
		// One allocation suffices; retrying a changing TCP table could block on I/O.
		GetExtendedTcpTable(IntPtr.Zero, ref size, false, (int)AfInet, 5, 0);
		if (size is <= 0 or > 16 * 1024 * 1024) return connections;
		var buffer = Marshal.AllocHGlobal(size);
		try
		{
			var error = GetExtendedTcpTable(buffer, ref size, false, (int)AfInet, 5, 0);
			if (error != 0) return connections;
			int count = Marshal.ReadInt32(buffer);
			// The table is a 4-byte count followed by 24-byte rows. A 52-byte buffer therefore
			// allows at most two rows.
			if (count < 0 || count > (size - 4) / recordSize) return connections;
			for (var i = 0; i < count; i++)
			{
				var row = IntPtr.Add(buffer, 4 + i * recordSize);
				if ((uint)Marshal.ReadInt32(row) != TcpEstablished || Marshal.ReadInt32(row, 20) != pid) continue;
				var remote = (uint)Marshal.ReadInt32(row, 12);
				// Ports are stored in network order in the first two bytes, so bytes 0x1B 0x58
				// give port 7000.
				var port = (Marshal.ReadByte(row, 16) << 8) | Marshal.ReadByte(row, 17);
				connections.Add(new(new IPAddress(BitConverter.GetBytes(remote)).ToString(), port));
			}
		}
		finally { Marshal.FreeHGlobal(buffer); }
		return connections;
	}
}
