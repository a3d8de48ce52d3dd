/*
 * Resolves a proxy target given as an IP literal or a DNS name to an IP address. Names are looked
 * up through the MELVOLIN client rather than local DNS. The first IPv4 result is taken, and null
 * is returned if nothing resolves.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Melvolin.ManagedClient;

namespace Melvolin.ProtocolProxies.TcpUdpProxies
{
    internal static class MelvolinClientHelper
    {
        public static IPAddress GetRemoteIpAddress(this MelvolinClient activeClient, string ipAddressOrDnsName)
        {
            if (!IPAddress.TryParse(ipAddressOrDnsName, out var ipAddress))
            {
                var hostEntry = activeClient.GetHostByNameAsync(ipAddressOrDnsName);
                // Reading Result blocks until the client's lookup finishes. A null result leaves
                // ipAddress null, the value TryParse assigned on failure.
                if (hostEntry.Result != null)
                {
                    ipAddress = hostEntry.Result.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
                }
                if (ipAddress == null)
                {
                    Logging.Logger.WarnFormat("Failed to resolve IP address for DNS name '{0}'", ipAddressOrDnsName);
                }
            }
            return ipAddress;
        }
    }
}
