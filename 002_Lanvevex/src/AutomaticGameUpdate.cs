/*
 * Describes one install root of a game that may be updated from a CPW server. Available builds
 * local revisions and queries the server. Local revisions come from a verified.json under the
 * root, trusted only when it names the same game and server, plus the version reported by the
 * catalog. Available also fetches server channel versions and records LatestVersion and
 * RevisionKey. Apply runs the CPW update, and Key identifies the target in the caller's blocked
 * set.
 */
using System.IO;
using System.Text.Json;

namespace Lanvevex
{
    public sealed record AutomaticGameUpdate(GameProfile Game, string Root, string Language, CpwGame Config, string Url, bool AutoCompact, GameBranch? Branch = null)
    {
        public int? LatestVersion { get; private set; }
        public string RevisionKey { get; private set; } = "";
        /// <summary>
        /// The root is turned into a full path and upper-cased, so differently written or cased
        /// spellings of the same root give one key.
        /// </summary>
        public string Key => Game.Id + "|" + Path.GetFullPath(Root).ToUpperInvariant();
        public string Title => Game.Name + (Branch == null ? "" : " · " + Branch.Name) + (Language == null ? "" : " · " + Language);
        /// <summary>
        /// Channels missing locally count as -1 and server versions are never negative, so any
        /// channel the server has but local lacks counts as newer; e.g. server {a=3}, local {}
        /// gives true.
        /// </summary>
        public static bool IsNewer(IReadOnlyDictionary<string, int> server, IReadOnlyDictionary<string, int> local) => server.Any(p => p.Value > local.GetValueOrDefault(p.Key, -1));
        /// <summary>
        /// Applies differences only unless verification is requested. Without a baseline a full
        /// repair runs once per target; the key stays in blocked only when that repair fails.
        /// </summary>
        public async System.Threading.Tasks.Task Apply(bool verify, ISet<string> blocked, IProgress<TransferProgress> progress, CancellationToken ct)
        {
            try { _ = await CpwService.Run(Game, Config, Root, Url, true, progress, ct, null, differencesOnly: !verify); }
            catch (CpwBaselineRequiredException) when (!verify && blocked.Add(Key))
            {
                // The when filter only catches when not verifying and the key was newly added. If
                // the key is already in blocked, Add returns false and the exception propagates,
                // so each target gets one full-repair attempt while its key stays blocked.
                _ = await CpwService.Run(Game, Config, Root, Url, true, progress, ct);
                _ = blocked.Remove(Key);
            }
        }
        public async System.Threading.Tasks.Task<bool> Available(CancellationToken ct)
        {
            Dictionary<string, int> local = [];
            try
            {
                // A missing or unparsable file is ignored through the IOException and
                // JsonException catches, leaving local without recorded revisions.
                CpwVerified? verified = JsonSerializer.Deserialize<CpwVerified>(File.ReadAllText(SafeFiles.Under(Root, ".lanvevex-cpw/verified.json")));
                if (verified?.Game == Game.Id && verified.Server == Url)
                {
                    foreach (KeyValuePair<string, int> revision in verified.Revisions)
                    {
                        local[revision.Key] = revision.Value;
                    }
                }
            }
            catch (IOException) { }
            catch (JsonException) { }
            // Only the first space-separated token of the catalog version is parsed, and it can
            // only raise the version channel's value; e.g. recorded 5 with catalog "7 beta" gives
            // 7.
            if (int.TryParse(GameCatalog.Version(Game, Root).Split(' ')[0], out int version))
            {
                local[Config.VersionChannel] = Math.Max(local.GetValueOrDefault(Config.VersionChannel, -1), version);
            }
            // Each check downloads into its own uniquely named temp directory, which the finally
            // block empties and removes.
            string temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lanvevex-auto-check-" + Guid.NewGuid().ToString("N"));
            _ = Directory.CreateDirectory(temp);
            try
            {
                using CpwTransport transport = new(Url);
                string file = System.IO.Path.Combine(temp, "reference");
                await transport.Get("info/pid", file, 1024, ct);
                // The server's PID must match the configuration before any channel version is
                // read; a mismatch aborts the check with IOException.
                if ((await File.ReadAllTextAsync(file, ct)).Trim() != Config.Pid)
                {
                    throw new IOException("CPW PID does not match this game configuration.");
                }
                Dictionary<string, int> server = [];
                foreach (CpwChannel channel in Config.Channels)
                {
                    await transport.Get(channel.Name + "/version", file, 128, ct);
                    // A non-integer or negative version for any channel fails the whole check
                    // rather than skipping that channel.
                    if (!int.TryParse((await File.ReadAllTextAsync(file, ct)).Trim(), out int serverVersion) || serverVersion < 0)
                    {
                        throw new IOException("Invalid server version");
                    }
                    server[channel.Name] = serverVersion;
                }
                // VersionChannel must be one of Config.Channels, otherwise this indexer throws
                // KeyNotFoundException.
                LatestVersion = server[Config.VersionChannel];
                // Channels are ordinal-sorted into name=value pairs; e.g. server {b=2, a=5} gives
                // "a=5;b=2".
                RevisionKey = string.Join(";", server.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value));
                // If the server's main channel is behind local (local 7, server 6), no update is
                // reported even when other channels are newer.
                return server[Config.VersionChannel] < local.GetValueOrDefault(Config.VersionChannel, -1) ? false : IsNewer(server, local);
            }
            finally
            {
                // Files are deleted first because the non-recursive Directory.Delete needs an
                // empty directory.
                foreach (string file in Directory.EnumerateFiles(temp))
                {
                    File.Delete(file);
                }
                Directory.Delete(temp);
            }
        }
    }
}
