/*
 * Drives AutoReconnectProxyManager through a whole connection cycle. The auto-reconnect client
 * connects, and the manager opens a local TCP proxy to the site's web page. The fixture then drops
 * every hub session, and the local port must refuse connections. After the client reconnects by
 * itself, the proxy must serve again. Two semaphores count ConnectionOpened and ConnectionClosed
 * events, so each step waits for the manager instead of a fixed delay.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Melvolin.ProtocolProxies;
using Melvolin.ProtocolProxies.TcpUdpProxies;
using Xunit;

namespace Melvolin.ManagedClient.Test
{
    /// <summary>
    /// AutoReconnectProxyManager opens its TCP proxies on connect, closes them on a drop
    /// and opens them again on reconnect. Local port 47111.
    /// </summary>
    [Collection(StandInCollection.Name)]
    public class ProxyManagerTest
    {
        /// <summary>
        /// Upper bound for each event wait and HTTP request, so a missed event fails an assert
        /// instead of hanging the run.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly StandInFixture _standIn;

        public ProxyManagerTest(StandInFixture standIn)
        {
            _standIn = standIn;
        }

        [Fact]
        public async Task TcpProxyFollowsTheConnection()
        {
            var opened = new SemaphoreSlim(0);
            var closed = new SemaphoreSlim(0);
            // A one-second reconnect cycle lets the reconnect after the drop land well inside
            // Wait.
            using var client = new AutoReconnectMelvolinClient(_standIn.ServiceId, _standIn.AKey, "test")
            {
                ReconnectCycle = TimeSpan.FromSeconds(1),
            };
            var proxies = new[] { new ProxiesConfiguration.ProxyConfiguration("webserver.lan", (ushort)_standIn.Server.SiteUri.Port, 47111, "site") };
            // Both callbacks are left empty; the test watches only the client's events and the
            // local port.
            var manager = new AutoReconnectProxyManager(client, new(proxies), () => { }, _ => { });
            // registered after the manager's own handlers, so these run once the proxies are done
            client.ConnectionOpened += _ => opened.Release();
            client.ConnectionClosed += () => closed.Release();
            using var http = new HttpClient { Timeout = Wait };
            try
            {
                client.Start();
                Assert.True(await opened.WaitAsync(Wait));
                // Each request uses its own path and the body must contain it, so the answer to
                // one request cannot pass for another.
                Assert.Contains("/first", await http.GetStringAsync("http://127.0.0.1:47111/first"));

                _standIn.Server.DropAllSessions();
                Assert.True(await closed.WaitAsync(Wait));
                var refused = await Assert.ThrowsAsync<HttpRequestException>(() => http.GetStringAsync("http://127.0.0.1:47111/closed"));
                // The local listener must be gone, not just failing to forward: the inner socket
                // error has to be a refused connection.
                Assert.Equal(SocketError.ConnectionRefused, (refused.InnerException as SocketException)?.SocketErrorCode);

                // This second release of opened can only come from the automatic reconnect, since
                // the test itself calls Start once.
                Assert.True(await opened.WaitAsync(Wait));
                Assert.Contains("/again", await http.GetStringAsync("http://127.0.0.1:47111/again"));
            }
            finally
            {
                // Done in finally so port 47111 is released even when an assert above fails.
                manager.Close();
            }
        }
    }
}
