// Stand-in for the service's web portal and hub, and for the devices at the remote site, on
// 127.0.0.1 only. It is not the real service: see README.md.
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Melvolin.StandIn
{
    public static class Program
    {
        /// <summary>
        /// Runs the stand-in on its default ports (<see cref="StandInOptions"/>) until Ctrl-C.
        /// </summary>
        public static async Task Main()
        {
            var options = new StandInOptions { MinimumLogLevel = LogLevel.Information };
            await using var server = await StandInServer.StartAsync(options);
            Console.WriteLine($"portal {server.PortalUri}, hub {server.HubUri}, site page {server.SiteUri}");
            Console.WriteLine($"clients: SSL_CERT_FILE={options.CaFile}, server.config <MelvolinServer>127.0.0.1:{options.PortalPort}</MelvolinServer>");
            using var knxInterface = new KnxIpInterfaceStandIn();
            knxInterface.Start();
            Console.WriteLine($"KNXnet/IP interface {knxInterface.ControlEndPoint}");
            using var upnpDevice = new UpnpDeviceStandIn("Stand-in UPnP device");
            upnpDevice.Start();
            Console.WriteLine($"UPnP device {upnpDevice.Location} (SSDP 239.255.255.250:1900 via 127.0.0.1)");
            await server.WaitForShutdownAsync();
        }
    }
}
