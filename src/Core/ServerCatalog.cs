/*
 * Keeps the server list the launcher offers. Feed servers come from servers.json beside the
 * manifest, and the user's own servers are read from and written to a local data file; Merge joins
 * the two with feed entries first. TryCreate validates what the user types for a new local entry.
 * Same, with ServerEndpoint.SameHost, decides when two entries are the same server by port and
 * host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace ElteRel.Core
{
    /// <summary>
    /// A game server: listed by the feed, or added by the user (`Local`).
    /// </summary>
    public sealed class ServerEntry
    {
        public string Name { get; set; } = "";
        public string Address { get; set; } = "";
        public int Port { get; set; }
        public string? Password { get; set; }
        public bool Online { get; set; }
        public int Players { get; set; }
        public int MaxPlayers { get; set; }
        /// <summary>
        /// Not stored in JSON, so LoadLocal sets it after reading and TryCreate sets it on new
        /// entries; SaveLocal keeps only entries where it is true.
        /// </summary>
        [JsonIgnore] public bool Local { get; set; }
        [JsonIgnore] public string Endpoint => $"{Address}:{Port}";
        /// <summary>
        /// Local entries carry no player counts, so their line is empty.
        /// </summary>
        [JsonIgnore] public string Meta => Local ? "" : $"{Players} of {MaxPlayers} players";
    }

    public enum ServerInputError
    {
        None,
        AddressMissing,
        AddressInvalid,
        PortInvalid
    }

    public static class ServerEndpoint
    {
        /// <summary>
        /// Host names compare without case; IP addresses by value, so "::1" and "0:0::1" agree.
        /// </summary>
        public static bool SameHost(string a, string b)
        {
            a = a.Trim();
            b = b.Trim();
            if (IPAddress.TryParse(a, out var left) && IPAddress.TryParse(b, out var right))
                return left.Equals(right);
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class ServerCatalog
    {
        private const int DefaultPort = 7210;

        /// <summary>
        /// The feed's `servers.json`, beside its manifest.
        /// </summary>
        public static async Task<IReadOnlyList<ServerEntry>> FetchAsync(HttpClient http, Uri manifestUri, CancellationToken cancellationToken)
        {
            // The relative name replaces the manifest's last path segment, so a manifest at
            // .../pack/manifest.json yields .../pack/servers.json.
            var body = await http.GetStringAsync(new Uri(manifestUri, "servers.json"), cancellationToken).ConfigureAwait(false);
            // A body that is the JSON literal null gives an empty list rather than null.
            return JsonSerializer.Deserialize<List<ServerEntry>>(body, JsonFile.Options) ?? new List<ServerEntry>();
        }

        public static IReadOnlyList<ServerEntry> LoadLocal()
        {
            // A null result from TryRead becomes an empty list, and every entry read is then
            // marked as the user's own.
            var servers = JsonFile.TryRead<List<ServerEntry>>(LauncherSettingsStore.DataFile("servers.json")) ?? new List<ServerEntry>();
            foreach (var server in servers)
                server.Local = true;
            return servers;
        }

        public static void SaveLocal(IEnumerable<ServerEntry> servers) =>
            JsonFile.Write(LauncherSettingsStore.DataFile("servers.json"), servers.Where(server => server.Local).ToList());

        /// <summary>
        /// Listed servers first; the user's own follow unless the feed lists the same one.
        /// </summary>
        public static IReadOnlyList<ServerEntry> Merge(IEnumerable<ServerEntry> remote, IEnumerable<ServerEntry> local)
        {
            var merged = remote.ToList();
            // The inner ToList snapshots the new entries before AddRange changes merged. Each
            // local entry is checked only against the remote ones, so two identical local entries
            // are both kept.
            merged.AddRange(local.Where(server => !merged.Any(listed => Same(listed, server))).ToList());
            return merged;
        }

        /// <summary>
        /// Name and password are ignored: two entries match on port and host alone.
        /// </summary>
        public static bool Same(ServerEntry a, ServerEntry b) => a.Port == b.Port && ServerEndpoint.SameHost(a.Address, b.Address);

        /// <summary>
        /// An empty port means the game's default; an empty name, the address.
        /// </summary>
        public static bool TryCreate(string name, string address, string port, string password, out ServerEntry? server, out ServerInputError error)
        {
            server = null;
            address = address.Trim();
            // Stays at DefaultPort when the port field is blank; a failed TryParse leaves it 0,
            // but PortInvalid is then already set.
            var portNumber = DefaultPort;
            if (address.Length == 0)
                error = ServerInputError.AddressMissing;
            else if (Uri.CheckHostName(address) == UriHostNameType.Unknown)
                error = ServerInputError.AddressInvalid;
            else if (port.Trim().Length > 0 && (!int.TryParse(port.Trim(), out portNumber) || portNumber is < 1 or > 65535))
                error = ServerInputError.PortInvalid;
            else
                error = ServerInputError.None;
            if (error != ServerInputError.None)
                return false;
            // The name is trimmed and falls back to the trimmed address. An empty password is
            // stored as null, while a whitespace-only one is kept as typed.
            server = new ServerEntry
            {
                Name = string.IsNullOrWhiteSpace(name) ? address : name.Trim(),
                Address = address,
                Port = portNumber,
                Password = string.IsNullOrEmpty(password) ? null : password,
                Local = true
            };
            return true;
        }
    }
}
