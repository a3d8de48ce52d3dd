/*
 * Finds UPnP root devices on the local network in two phases. Discover opens a UDP socket through
 * the Melvolin client and multicasts one SSDP M-SEARCH. For the given duration, the receive
 * handler collects the Location header of each reply into a list shared under _lockObject. After
 * the socket is closed, each collected location's device description is downloaded over HTTP, and
 * its device fields are read into a UpnpDeviceInfo. A location that cannot be fetched or parsed is
 * logged and left out of the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Melvolin.ManagedClient;

namespace Melvolin.ProtocolProxies.Ssdp
{
    public class SsdpDiscoveryClient
    {
        /// <summary>
        /// Fields are copied from the root/device element of a description document. Any element
        /// the document lacks becomes an empty string, and each URI is null when its URL element is
        /// missing or empty.
        /// </summary>
        public struct UpnpDeviceInfo
        {
            public string DeviceType { get; internal set; }
            public string FriendlyName { get; internal set; }
            public string ModelDescription { get; internal set; }
            public string ModelName { get; internal set; }
            public Uri PresentationUri { get; internal set; }
            public Uri ModelUri { get; internal set; }
            public string ModelNumber { get; internal set; }
            public string Manufacturer { get; internal set; }
            public string UniqueId { get; internal set; }
            public override string ToString()
            {
                return $"UPnP device '{FriendlyName} ({DeviceType}), {ModelName} ({ModelDescription}), {PresentationUri}";
            }
        }
        private static readonly IAnyLog Log = Logging.GetLogger(typeof(SsdpDiscoveryClient));
        private readonly MelvolinClient _client;
        /// <summary>
        /// Locations gathered from replies to the current search. A new list is created at each
        /// Discover, and it is read or written only under _lockObject, because replies arrive on
        /// the UDP receive path.
        /// </summary>
        private List<string> _listResponseLocations;
        private readonly object _lockObject = new object();

        public SsdpDiscoveryClient(MelvolinClient client)
        {
            _client = client;
        }

        public async Task<IEnumerable<UpnpDeviceInfo>> Discover(TimeSpan discoveryDuration)
        {
            List<string> responseLocations;
            // The socket lives only for the search window; leaving this block disposes it, so no
            // reply is collected after that.
            using (var ssdpClient = new UdpServer(_client))
            {
                ssdpClient.DataReceived += udpServer_OnDataHandler;
                await ssdpClient.Start(IPAddress.Parse("239.255.255.250"), 0);

                // The list is reset after the socket starts but before the search is sent, so
                // replies to this search land in a fresh list.
                lock (_lockObject)
                {
                    _listResponseLocations = new List<string>();
                }

                Log.InfoFormat($"sending out SSDP search request");
                // Standard SSDP search for root devices, sent to the SSDP multicast group on port
                // 1900. MX: 3 lets devices delay their answer by up to three seconds, so a
                // discoveryDuration shorter than that can miss replies.
                await ssdpClient.SendToAsync(IPAddress.Parse("239.255.255.250"), 1900, Encoding.UTF8.GetBytes(
                                                                                            "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 3\r\nST: upnp:rootdevice\r\n\r\n"));

                await Task.Delay(discoveryDuration);
                
                ssdpClient.DataReceived -= udpServer_OnDataHandler;
            }

            lock (_lockObject)
            {
                // The snapshot is copied under the lock so the HTTP phase works on a stable list.
                // Duplicate locations, such as a device answering twice, are kept and fetched
                // twice.
                responseLocations = new List<string>(_listResponseLocations);
            }

            Log.InfoFormat("found {0} UPnP devices: {1}", responseLocations.Count, string.Join(", ", responseLocations));
            List<UpnpDeviceInfo> result = new List<UpnpDeviceInfo>(responseLocations.Count);
            using (var httpClient = new SimpleMelvolinHttpClient(_client))
            {
                foreach (var location in responseLocations)
                {
                    // Any failure for one location, such as a bad URI, an HTTP error or invalid
                    // XML, is logged, and only that device is left out.
                    try
                    {
                        XmlDocument httpBody = new XmlDocument();
                        var descriptionUri = new Uri(location);
                        var description = await httpClient.Get(descriptionUri);
                        httpBody.LoadXml(description);
                        UpnpDeviceInfo devInfo = new UpnpDeviceInfo
                        {
                            DeviceType = GetXmlNodeValue(httpBody, "root", "device", "deviceType"),
                            FriendlyName = GetXmlNodeValue(httpBody, "root", "device", "friendlyName"),
                            ModelDescription = GetXmlNodeValue(httpBody, "root", "device", "modelDescription"),
                            ModelName = GetXmlNodeValue(httpBody, "root", "device", "modelName"),
                            ModelNumber = GetXmlNodeValue(httpBody, "root", "device", "modelNumber"),
                            Manufacturer = GetXmlNodeValue(httpBody, "root", "device", "manufacturer"),
                            UniqueId = GetXmlNodeValue(httpBody, "root", "device", "UDN"),
                        };
                        // URLBase is optional in a description. When absent it is an empty string,
                        // and MakeUri then resolves relative URLs against the description's host
                        // and port.
                        string urlBase = GetXmlNodeValue(httpBody, "root", "URLBase");
                        devInfo.PresentationUri = MakeUri(descriptionUri, urlBase, GetXmlNodeValue(httpBody, "root", "device", "presentationURL"));
                        devInfo.ModelUri = MakeUri(descriptionUri, urlBase, GetXmlNodeValue(httpBody, "root", "device", "modelURL"));

                        Log.DebugFormat("found UPnP device: {0}", devInfo);
                        result.Add(devInfo);
                    }
                    catch (Exception ex)
                    {
                        Log.InfoFormat("failed to retrieve device info for {0}: {1}", location, ex);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Matches the rather colourful UPnP way of specifying the URLs with port overrides etc.
        /// </summary>
        internal static Uri MakeUri(Uri deviceUri, string urlBase, string fullOrPartialUrl)
        {
            // An empty URL element yields null. Callers must pass non-null strings, which
            // GetXmlNodeValue provides.
            if (fullOrPartialUrl.Length == 0)
            {
                return null;
            }
            if (fullOrPartialUrl.IndexOf("://", StringComparison.Ordinal) < 0)
            {
                if (!fullOrPartialUrl.StartsWith("/"))
                {
                    fullOrPartialUrl = "/" + fullOrPartialUrl;
                }
                fullOrPartialUrl = urlBase.TrimEnd('/') + fullOrPartialUrl;
            }

            if (fullOrPartialUrl.Length > 0)
            {
                if (fullOrPartialUrl.IndexOf("://", StringComparison.Ordinal) < 0)
                {
                    fullOrPartialUrl = $"http://{deviceUri.DnsSafeHost}:{deviceUri.Port}{fullOrPartialUrl}";
                }
                return new Uri(fullOrPartialUrl);
            }
            return null;
        }

        /// <summary>
        /// Follows nodePath one child element at a time from the given node, taking the first child
        /// with each name. A missing step returns an empty string, so callers never get null.
        /// </summary>
        private static string GetXmlNodeValue(XmlNode xml, params string[] nodePath)
        {
            foreach (var part in nodePath)
            {
                xml = xml[part];
                if (xml == null)
                {
                    return string.Empty;
                }
            }

            return xml.InnerText;
        }
        /// <summary>
        /// Pulls the Location header value from one SSDP reply. The header name is matched
        /// case-insensitively and must follow a line break, so a reply without it adds nothing to
        /// the list.
        /// </summary>
        private void udpServer_OnDataHandler(UdpServer udpServer, IPEndPoint remoteEndpoint, byte[] data)
        {
            lock (_lockObject)
            {
                string responseText = Encoding.UTF8.GetString(data);
                int locationOffset = responseText.IndexOf("\r\nLocation:", 0, StringComparison.InvariantCultureIgnoreCase);
                if (locationOffset >= 0)
                {
                    // 11 is the length of "\r\nLocation:", so the offset now points just past the
                    // colon. The text taken runs to the next line break and keeps any space that
                    // follows the colon.
                    locationOffset += 11;
                    var endOfLine = responseText.IndexOf("\r\n", locationOffset + 2);
                    var location = responseText.Substring(locationOffset, endOfLine - locationOffset);
                    _listResponseLocations.Add(location);
                }
            }
        }
    }
}
