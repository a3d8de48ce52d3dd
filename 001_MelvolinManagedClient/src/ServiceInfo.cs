/*
 * Builds an immutable snapshot of one service from a JSON object. Each property is read from the
 * entry of the same name through small helpers that turn a missing entry into null, IPAddress.Any
 * or false. For addresses and dates, an unparseable entry gets the same treatment. ToString joins
 * the result into a one-line summary for display.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Melvolin.ManagedClient
{
    public struct ServiceInfo
    {
        /// <summary>
        /// Reads a service object of the portal; its keys are the property names. A missing entry
        /// leaves its property empty (IPAddress.Any for the addresses, false for IsOnline).
        /// </summary>
        public ServiceInfo(JToken json)
        {
            // The id is kept in full, since false skips the cut to ten characters. The ServiceId
            // constructor throws ArgumentException when the text is not a valid id.
            Id = new ServiceId(GetString(nameof(Id), json), false);
            DisplayName = GetString(nameof(DisplayName), json);
            Location = GetString(nameof(Location), json);
            Description = GetString(nameof(Description), json);
            // A missing IsOnline entry reads as false.
            IsOnline = json[nameof(IsOnline)]?.Value<bool>() ?? false;
            LocalIp = GetIpv4Addr(nameof(LocalIp), json);
            ExternalIp = GetIpv4Addr(nameof(ExternalIp), json);
            ServiceVersion = GetString(nameof(ServiceVersion), json);
            var mac = GetString(nameof(MacAddress), json);
            // PhysicalAddress.Parse throws FormatException on text it cannot read, so only a
            // missing MacAddress gives null.
            MacAddress = mac != null ? PhysicalAddress.Parse(mac) : null;
            LastConnected = GetDateTime(nameof(LastConnected), json);
        }

        public override string ToString()
        {
            var res = new StringBuilder(250);
            if (IsOnline)
            {
                res.Append("* ");
            }

            if (!string.IsNullOrEmpty(DisplayName))
            {
                res.Append(DisplayName + ", ");
            }

            // Example: a service that is online, with DisplayName "Cam", no Location and
            // Description "Door", gives "* Cam, " followed by the pretty-printed id and then "
            // (Door)".
            res.Append(Id);

            if (!string.IsNullOrEmpty(Location) || !string.IsNullOrEmpty(Description))
            {
                res.Append(" (");
                if (!string.IsNullOrEmpty(Location))
                {
                    res.Append(Location);
                    if (!string.IsNullOrEmpty(Description))
                    {
                        res.Append(", " + Description);
                    }
                }
                else
                {
                    res.Append(Description);
                }

                res.Append(")");
            }

            return res.ToString();
        }

        public ServiceId Id { get; }

        public string DisplayName { get; }

        // location of device
        public string Location { get; }

        // description of location of device
        public string Description { get; }

        // reachability
        public bool IsOnline { get; }

        // device's LocalIp
        public IPAddress LocalIp { get; }

        // device's ExternalIp
        public IPAddress ExternalIp { get; }

        // its version
        public string ServiceVersion { get; }

        // its MAC address
        public PhysicalAddress MacAddress { get; }

        // time of last connection to "backend" services
        public DateTime? LastConnected { get; }

        private static DateTime? GetDateTime(string entryName, JToken json)
        {
            var jsonServiceInfo = json[entryName];
            if (jsonServiceInfo != null)
            {
                DateTime res;
                // Json.NET may already hold an ISO date as a Date token, which is returned as is.
                // Other text is parsed with the current culture, and text that fails to parse
                // yields null.
                if (jsonServiceInfo.Type == JTokenType.Date)
                {
                    return jsonServiceInfo.Value<DateTime>();
                }

                if (DateTime.TryParse(jsonServiceInfo.Value<string>(), out res))
                {
                    return res;
                }
            }

            return null;
        }

        private static IPAddress GetIpv4Addr(string entryName, JToken json)
        {
            var jsonServiceInfo = json[entryName];
            IPAddress res;
            if (jsonServiceInfo != null && IPAddress.TryParse(jsonServiceInfo.Value<string>(), out res))
            {
                return res;
            }

            return IPAddress.Any;
        }

        private static string GetString(string entryName, JToken json)
        {
            var jsonServiceInfo = json[entryName];
            if (jsonServiceInfo == null)
            {
                return null;
            }

            // Value<string>() turns numbers or booleans into text and gives null for a JSON null.
            return jsonServiceInfo.Value<string>();
        }
    }
}
