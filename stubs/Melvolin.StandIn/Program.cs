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
        /// Runs the stand-in until Ctrl-C. Arguments (all optional): --portal-port N, --hub-port N,
        /// --site-port N, --data FILE, --ca-file FILE.
        /// </summary>
        public static async Task Main(string[] args)
        {
            var options = new StandInOptions { MinimumLogLevel = LogLevel.Information };
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--portal-port": options.PortalPort = int.Parse(args[i + 1]); break;
                    case "--hub-port": options.HubPort = int.Parse(args[i + 1]); break;
                    case "--site-port": options.SitePort = int.Parse(args[i + 1]); break;
                    case "--data": options.DataFile = args[i + 1]; break;
                    case "--ca-file": options.CaFile = args[i + 1]; break;
                    default: throw new ArgumentException("unknown argument " + args[i]);
                }
            }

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
