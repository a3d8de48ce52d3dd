/*
 * Tests local TCP port forwarding through the hub. It covers TcpHandler exposing a configured
 * port, and TcpProxy under a connection limit, disposal and a close that times out. A UDP proxy
 * whose remote name finds no address must not crash the process. Each TCP test runs a SiteListener
 * on a free loopback port as the remote service and connects a client from the fixture. It then
 * opens plain TcpClients on the proxy's local port. Notifications records each open and removal,
 * so tests can match the ids. Every wait is capped by Wait.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Melvolin.ProtocolProxies;
using Melvolin.ProtocolProxies.ProxyHandlers;
using Melvolin.ProtocolProxies.TcpUdpProxies;
using Xunit;

namespace Melvolin.ManagedClient.Test
{
    /// <summary>
    /// Local TCP ports forwarded through the hub to a TCP service at the remote site
    /// (<see cref="TcpHandler.DoExpose"/>, <see cref="TcpProxy"/>). Local ports 47101-47105
    /// (47105 for the UDP proxy).
    /// </summary>
    [Collection(StandInCollection.Name)]
    public class TcpForwardingTest
    {
        /// <summary>
        /// Caps each connect, accept, read and notification take.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly StandInFixture _standIn;

        public TcpForwardingTest(StandInFixture standIn)
        {
            _standIn = standIn;
        }

        [Fact]
        public async Task ForwardsBothWaysAndClosesFromEitherSide()
        {
            using var site = new SiteListener();
            var notifications = new Notifications();
            var configuration = new ProxiesConfiguration();
            // Maps local port 47101 to the site listener's port.
            configuration.ProxyConfigurations.Add(new ProxiesConfiguration.ProxyConfiguration("webserver.lan", site.Port, 47101, "site"));
            using var client = await _standIn.ConnectAsync();
            // Open and removed connections are reported to the notifications object.
            using var handler = new TcpHandler(client, _ => { }, notifications, configuration);
            // Opens the configured local ports on the loopback address.
            handler.DoExpose(IPAddress.Loopback);

            using (var local = await ConnectLocalAsync(47101))
            {
                // Each local client must lead to exactly one connection accepted at the site.
                using var remote = await site.AcceptAsync();
                await local.GetStream().WriteAsync(Encoding.ASCII.GetBytes("ping"));
                Assert.Equal("ping", await ReadAsync(remote, 4));
                await remote.GetStream().WriteAsync(Encoding.ASCII.GetBytes("pong"));
                Assert.Equal("pong", await ReadAsync(local, 4));
                Assert.True(notifications.Opened.TryTake(out var opened, Wait));
                // The id must be the local client's endpoint string, and the type must be TCP.
                Assert.Equal((local.Client.LocalEndPoint.ToString(), "TCP"), (opened.Id, opened.Type));

                // Closing the local side must reach the site as end of stream: the one-byte read
                // returns nothing, and the same id is reported removed.
                local.Close();
                Assert.Equal(string.Empty, await ReadAsync(remote, 1));
                Assert.True(notifications.Removed.TryTake(out var removed, Wait));
                Assert.Equal(opened.Id, removed);
            }

            using var local2 = await ConnectLocalAsync(47101);
            // The site now closes its side at once, and the local client must see end of stream,
            // with a removal for its endpoint.
            using (await site.AcceptAsync())
            {
            }
            Assert.Equal(string.Empty, await ReadAsync(local2, 1));
            Assert.True(notifications.Removed.TryTake(out var removed2, Wait));
            Assert.Equal(local2.Client.LocalEndPoint.ToString(), removed2);
        }

        [Fact]
        public async Task ConnectionLimitHoldsNextClientUntilOneCloses()
        {
            using var site = new SiteListener();
            using var client = await _standIn.ConnectAsync();
            // as AutoReconnectProxyManager starts each of its caller's proxies
            using var proxy = new TcpProxy(new ProxiesConfiguration.ProxyConfiguration("127.0.0.1", site.Port, 47102, "limited", 1), _ => { }, null);
            proxy.Start(client, true, null);

            var first = await ConnectLocalAsync(47102);
            using var remote1 = await site.AcceptAsync();
            // With the slot taken, the second local connect still succeeds, but no site connection
            // follows within half a second.
            using var second = await ConnectLocalAsync(47102);
            var remote2 = site.AcceptAsync();
            await Task.Delay(500);
            Assert.False(remote2.IsCompleted);

            // Closing the first client frees the slot, so the held second client is forwarded and
            // its data arrives.
            first.Close();
            using var accepted = await remote2;
            await second.GetStream().WriteAsync(Encoding.ASCII.GetBytes("next"));
            Assert.Equal("next", await ReadAsync(accepted, 4));
        }

        [Fact]
        public async Task DisposingTheProxyReportsItsOpenConnectionClosed()
        {
            using var site = new SiteListener();
            var notifications = new Notifications();
            using var client = await _standIn.ConnectAsync();
            // Not in a using block: the test disposes the proxy itself and checks what that
            // reports.
            var proxy = new TcpProxy(new ProxiesConfiguration.ProxyConfiguration("127.0.0.1", site.Port, 47103, "disposed"), _ => { }, notifications);
            proxy.Start(client, true, null);
            using var local = await ConnectLocalAsync(47103);
            using var remote = await site.AcceptAsync();
            Assert.True(notifications.Opened.TryTake(out var opened, Wait));

            // Disposing with a connection still open must report that connection removed, under
            // the id given at opening.
            proxy.Dispose();
            Assert.True(notifications.Removed.TryTake(out var removed, Wait));
            Assert.Equal(opened.Id, removed);
        }

        [Fact]
        public async Task ProxyKeepsServingAfterACloseTimesOut()
        {
            using var site = new SiteListener();
            using var client = await _standIn.ConnectAsync();
            // A small SendWindowSize and a single slot; the connection after the using block can
            // only be served if the stalled one gives its slot back.
            using var proxy = new TcpProxy(new ProxiesConfiguration.ProxyConfiguration("127.0.0.1", site.Port, 47104, new TcpConnectionSendOptions { SendWindowSize = 2 }, "slow site", 1), _ => { }, null);
            proxy.Start(client, true, null);
            using (var local = await ConnectLocalAsync(47104))
            using (var first = await site.AcceptAsync())
            {
                await local.GetStream().WriteAsync(Encoding.ASCII.GetBytes("ping"));
                Assert.Equal("ping", await ReadAsync(first, 4));
                // the site stops reading, so an upload stalls at the hub and the proxy's close of
                // the connection is not answered within the client's timeout; its one connection
                // slot still has to come free
                client.Timeout = TimeSpan.FromMilliseconds(200);
                // Not awaited: the write cannot finish while the site has stopped reading.
                _ = local.GetStream().WriteAsync(new byte[32000000]).AsTask();
                // Gives the close time to run into the 200 ms timeout.
                await Task.Delay(2000);
                // Restored so the rest of the test and the disposals use the normal timeout.
                client.Timeout = MelvolinClient.DefaultTimeout;
            }

            // Succeeds only if the timed-out close still freed the slot.
            using var next = await ConnectLocalAsync(47104);
            using var remote = await site.AcceptAsync();
            await next.GetStream().WriteAsync(Encoding.ASCII.GetBytes("next"));
            Assert.Equal("next", await ReadAsync(remote, 4));
        }

        [Fact]
        public async Task UdpProxySurvivesARemoteNameThatResolvesToNothing()
        {
            using var client = await _standIn.ConnectAsync();
            using var proxy = new SingleClientUdpProxy(new ProxiesConfiguration.ProxyConfiguration("nowhere.lan", 7, 47105, "UDP"), "UDP");
            proxy.Start(client, IPAddress.Loopback);
            using var local = new UdpClient(AddressFamily.InterNetwork);

            // the name is looked up at the first datagram; the test process has to outlive that
            await local.SendAsync(new byte[] { 1 }, 1, new IPEndPoint(IPAddress.Loopback, 47105));
            // The test passes as long as nothing in that lookup brings down the process.
            await Task.Delay(1000);
        }

        /// <summary>
        /// Uses an IPv4 client to match the loopback address, with the connect capped by Wait.
        /// </summary>
        private static async Task<TcpClient> ConnectLocalAsync(int port)
        {
            var local = new TcpClient(AddressFamily.InterNetwork);
            await local.ConnectAsync(IPAddress.Loopback, port).WaitAsync(Wait);
            return local;
        }

        /// <summary>
        /// Reads up to <paramref name="count"/> bytes, fewer only at the end of the stream.
        /// </summary>
        private static async Task<string> ReadAsync(TcpClient peer, int count)
        {
            var buffer = new byte[count];
            // With throwOnEndOfStream false, a closed stream yields fewer bytes instead of an
            // exception, so an empty string means the peer has closed.
            var read = await peer.GetStream().ReadAtLeastAsync(buffer, count, false).AsTask().WaitAsync(Wait);
            return Encoding.ASCII.GetString(buffer, 0, read);
        }

        /// <summary>The TCP service at the remote site.</summary>
        private sealed class SiteListener : IDisposable
        {
            /// <summary>
            /// Port 0 makes the operating system choose a free port, read back through Port.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

            public SiteListener()
            {
                _listener.Start();
            }

            public ushort Port => (ushort)((IPEndPoint)_listener.LocalEndpoint).Port;

            public Task<TcpClient> AcceptAsync()
            {
                // The limit test holds this task unfinished to show that no connection has arrived
                // yet.
                return _listener.AcceptTcpClientAsync().WaitAsync(Wait);
            }

            public void Dispose()
            {
                _listener.Stop();
            }
        }

        private sealed class Notifications : IConnectionNotifications
        {
            /// <summary>
            /// Blocking collections, so tests can TryTake with a timeout; the details argument is
            /// not kept.
            /// </summary>
            public readonly BlockingCollection<(string Id, string Type)> Opened = new BlockingCollection<(string, string)>();
            public readonly BlockingCollection<string> Removed = new BlockingCollection<string>();

            public void AddOpenedConnection(string id, string type, string details)
            {
                Opened.Add((id, type));
            }

            public void RemoveOpenedConnection(string id)
            {
                Removed.Add(id);
            }
        }
    }
}
