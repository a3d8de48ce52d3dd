/*
 * Parses the command line, connects to one service with an access key or a user name and password,
 * and runs the proxies on that connection until told to stop. The client and the proxy manager get
 * their console handlers before the client starts. The main thread then waits on one event, which
 * Ctrl+C, the end of standard input or a fatal proxy error sets. The exit code is 2 for bad
 * options, 1 after a fatal error and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Melvolin.ManagedClient;
using Melvolin.ProtocolProxies;
using Melvolin.ProtocolProxies.TcpUdpProxies;

namespace Melvolin.Example
{
    /// <summary>
    /// The caller's part for the libraries: keeps a connection to one service and opens TCP
    /// proxies and the KNX/IP proxy while it is connected.
    /// Usage: Melvolin.Example --service ID (--akey KEY | --user NAME --password PW)
    ///        [--proxy REMOTEHOST:REMOTEPORT:LOCALPORT[:NAME]]... [--local-site]
    /// --local-site: the remote site is this machine (the stand-ins), so KNX/IP devices on its
    /// own addresses are exposed too.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string serviceId = null, aKey = null, user = null, password = null;
            // --local-site takes no value, so it is taken out first; left in, it would shift the
            // option-value pairs read below.
            var localSite = args.Contains("--local-site");
            args = args.Where(a => a != "--local-site").ToArray();
            var proxies = new List<ProxiesConfiguration.ProxyConfiguration>();
            for (var i = 0; i < args.Length; i += 2)
            {
                // A last option with no value maps to the empty string and falls to the error
                // exit.
                switch (i + 1 < args.Length ? args[i] : "")
                {
                    case "--service": serviceId = args[i + 1]; break;
                    case "--akey": aKey = args[i + 1]; break;
                    case "--user": user = args[i + 1]; break;
                    case "--password": password = args[i + 1]; break;
                    case "--proxy":
                        // For example "host1:80:8080" gives remote port 80, local port 8080 and
                        // the name host1, since NAME defaults to the host.
                        var parts = args[i + 1].Split(':');
                        proxies.Add(new ProxiesConfiguration.ProxyConfiguration(parts[0], ushort.Parse(parts[1]),
                            ushort.Parse(parts[2]), parts.Length > 3 ? parts[3] : parts[0]));
                        break;
                    default:
                        Console.Error.WriteLine($"unknown or incomplete option {args[i]}");
                        return 2;
                }
            }

            if (serviceId == null || (aKey == null && (user == null || password == null)))
            {
                Console.Error.WriteLine("usage: Melvolin.Example --service ID (--akey KEY | --user NAME --password PW) [--proxy HOST:PORT:LOCALPORT[:NAME]]... [--local-site]");
                return 2;
            }

            Logging.SetLoggerFactoryByClient(type => new ConsoleLogger(type));
            var stop = new ManualResetEventSlim(false);
            var fatal = false;
            // When both a key and a user are given, the key is used.
            using var client = aKey != null
                ? new AutoReconnectMelvolinClient(new ServiceId(serviceId, false), aKey, "Melvolin.Example")
                : new AutoReconnectMelvolinClient(new ServiceId(serviceId, false), user, password, "Melvolin.Example");
            client.ConnectionOpened += c => Console.WriteLine($"connected to {c.ServiceId}, hub {c.HubVersion}, remote ip {c.RemoteIp}");
            client.ConnectFailed += result => Console.WriteLine($"connect failed: {result}, retrying in {client.ReconnectCycle}");
            client.ConnectionClosed += () => Console.WriteLine("connection closed");

            var manager = new AutoReconnectProxyManager(client, proxies,
                () => { fatal = true; stop.Set(); },
                line => Console.WriteLine(line),
                AutoReconnectProxyManager.KnxIpProxyMode.LocalMachine)
            {
                TestModeWithLocalDeviceSupport = localSite
            };
            manager.KnxIpConnectionOpened += id => Console.WriteLine($"KNX/IP connection opened: {id}");
            manager.KnxIpConnectionClosed += id => Console.WriteLine($"KNX/IP connection closed: {id}");

            // Cancelling the event keeps the process alive, so the proxies are closed and the exit
            // code is returned below.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            // Reading until the end of input lets a closed stdin stop the program too; the thread
            // is a background thread, so it does not hold the process open.
            new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();

            // The client starts only after all handlers are attached, so no early event is missed.
            client.Start();
            stop.Wait();
            Console.WriteLine(fatal ? "fatal error, exiting" : "exiting");
            // The proxies close before the using declaration disposes the client at the end of
            // Main.
            manager.Close();
            return fatal ? 1 : 0;
        }
    }
}
