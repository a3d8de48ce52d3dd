/*
 * Reads the hub URL, service ID and session ticket from a JSON object; the Uri constructor throws
 * if the URL is not absolute.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Melvolin.ManagedClient.Internal
{
    internal class ConnectionInfoParser
    {
        public Uri HubUri { get; }
        public string FullServiceId { get; }
        public string SessionTicket { get; }

        

        public ConnectionInfoParser(JObject json)
        {
            HubUri = new Uri(json["HubUrl"].Value<string>());
            FullServiceId = json["ServiceId"].Value<string>();
            SessionTicket = json["SessionTicket"].ToString();
        }
    }
}
