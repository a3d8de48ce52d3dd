// Stand-in for the service's portal and hub (not the real service): the accounts, services, access
// keys and site host names they answer from, read from standin-data.json.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Melvolin.StandIn
{
    /// <summary>
    /// Contents of the data file; the portal changes it in memory (keys created and deleted), never
    /// on disk. Lock the instance while reading or changing it.
    /// </summary>
    public sealed class StandInData
    {
        /// <summary>Version the hub reports in its hello response.</summary>
        public string HubVersion { get; set; }

        /// <summary>Keep-alive interval (s) the hub asks for in its hello response.</summary>
        public ushort KeepaliveSeconds { get; set; }

        public List<StandInUser> Users { get; set; } = new List<StandInUser>();

        public List<StandInService> Services { get; set; } = new List<StandInService>();

        /// <summary>Names the hub resolves at the site, each to its addresses.</summary>
        public Dictionary<string, List<string>> Hosts { get; set; } = new Dictionary<string, List<string>>();

        public static StandInData Load(string path)
        {
            return JsonSerializer.Deserialize<StandInData>(File.ReadAllText(path));
        }
    }

    /// <summary>
    /// A portal account and the full ids of the services it may use.
    /// </summary>
    public sealed class StandInUser
    {
        public string User { get; set; }

        public string Password { get; set; }

        public List<string> Services { get; set; } = new List<string>();
    }

    /// <summary>
    /// A service (a device at a site). Its first ten properties are what the portal reports of it,
    /// under the names the client's ServiceInfo reads.
    /// </summary>
    public sealed class StandInService
    {
        /// <summary>Full 20-character service id.</summary>
        public string Id { get; set; }

        public string DisplayName { get; set; }

        public string Location { get; set; }

        public string Description { get; set; }

        /// <summary>An offline service refuses connection infos with ServiceNotConnected.</summary>
        public bool IsOnline { get; set; }

        public string LocalIp { get; set; }

        public string ExternalIp { get; set; }

        public string ServiceVersion { get; set; }

        public string MacAddress { get; set; }

        public string LastConnected { get; set; }

        /// <summary>Capability numbers the hub reports for this service.</summary>
        public List<byte> Capabilities { get; set; } = new List<byte>();

        public List<StandInAKey> AKeys { get; set; } = new List<StandInAKey>();

        /// <summary>
        /// The service as the portal reports it in service lists and device infos.
        /// </summary>
        public JsonObject ToServiceInfoJson()
        {
            return new JsonObject
            {
                ["Id"] = Id,
                ["DisplayName"] = DisplayName,
                ["Location"] = Location,
                ["Description"] = Description,
                ["IsOnline"] = IsOnline,
                ["LocalIp"] = LocalIp,
                ["ExternalIp"] = ExternalIp,
                ["ServiceVersion"] = ServiceVersion,
                ["MacAddress"] = MacAddress,
                ["LastConnected"] = LastConnected,
            };
        }
    }

    /// <summary>
    /// An access key of a service: a display name and the secret key.
    /// </summary>
    public sealed class StandInAKey
    {
        public string Name { get; set; }

        public string Key { get; set; }
    }
}
