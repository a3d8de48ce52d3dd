/*
 * Connects MelvolinClient through the portal and the hub of the shared StandInServer, both with
 * user and password and with an access key. It checks the values the hello reports, the results of
 * refused connects, name lookups answered at the site, and the end of a session from either side.
 * Two tests drive the server's test hooks: AnswerHello, which is restored in a finally block so
 * later tests see normal hellos, and DisconnectAllSessionsAsync.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace Melvolin.ManagedClient.Test
{
    /// <summary>
    /// Connecting through portal and hub (by user and by access key), refusals,
    /// name lookup through the hub, and the session's end from either side.
    /// </summary>
    [Collection(StandInCollection.Name)]
    public class HubSessionTest
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly StandInFixture _standIn;

        public HubSessionTest(StandInFixture standIn)
        {
            _standIn = standIn;
        }

        [Fact]
        public async Task UserConnectsAndCloses()
        {
            // The user constructor takes user, password, service id and app name; the access-key
            // constructor used below takes service id, key and app name.
            using var client = new MelvolinClient(_standIn.User, _standIn.Password, _standIn.ServiceId, "test");
            await client.ConnectAsync();

            Assert.True(client.IsConnected);
            // The expected hub version is read from the loaded data instead of being written in
            // the test, so editing the data file does not break it.
            Assert.Equal(_standIn.Server.Data.HubVersion, client.HubVersion);
            Assert.Equal("stand-in service 1.0", client.ServiceVersion);
            Assert.Equal(new[] { ServiceCapability.UnconfirmedTcpSend }, client.ServiceCapabilities);
            Assert.Equal(IPAddress.Loopback, client.RemoteIp);

            await client.CloseAsync();
            Assert.Equal(ConnectionState.Disconnected, client.State);
            Assert.Equal(ClientDisconnectReason.ClientNormalClose, client.LastDisconnectReason);
        }

        [Fact]
        public async Task AccessKeyConnects()
        {
            using var client = new MelvolinClient(_standIn.ServiceId, _standIn.AKey, "test");
            await client.ConnectAsync();

            Assert.True(client.IsConnected);
            Assert.Equal(IPAddress.Loopback, client.RemoteIp);
        }

        [Theory]
        [InlineData(null, "wrong password", "SAGZG849L7W64IH3B817", ClientConnectResult.AuthenticationFailed)]
        [InlineData("wrong key", null, "SAGZG849L7W64IH3B817", ClientConnectResult.AuthenticationFailed)]
        [InlineData(null, null, "SBV59G5T5G4ALUB9MD29", ClientConnectResult.ServiceNotConnected)]
        [InlineData(null, null, "SC8ER865FZVNXXRMHD3M", ClientConnectResult.NotAuthorizedForService)]
        public async Task PortalRefusesConnect(string aKey, string password, string serviceId, ClientConnectResult expected)
        {
            var id = new ServiceId(serviceId, false);
            // A non-null aKey selects the access-key constructor. Otherwise a null password falls
            // back to the fixture's correct one, so in those rows only the service id decides the
            // refusal.
            using var client = aKey != null
                ? new MelvolinClient(id, aKey, "test")
                : new MelvolinClient(_standIn.User, password ?? _standIn.Password, id, "test");

            var refused = await Assert.ThrowsAsync<ClientConnectException>(client.ConnectAsync);

            Assert.Equal(expected, refused.Result);
            // After a refusal the client must be back in Disconnected, not left half open.
            Assert.Equal(ConnectionState.Disconnected, client.State);
        }

        [Fact]
        public async Task UnansweredHelloTimesOutAndClosesTheHubConnection()
        {
            // Baseline count, because the shared server may still hold sessions from other tests.
            var sessions = _standIn.Server.SessionCount;
            // The server passes AnswerHello to each HubSession when it accepts the socket, so this
            // setting affects only sessions opened from here on.
            _standIn.Server.AnswerHello = false;
            try
            {
                // A 3 s Timeout keeps the wait for the missing hello short.
                using var client = new MelvolinClient(_standIn.ServiceId, _standIn.AKey, "test") { Timeout = TimeSpan.FromSeconds(3) };

                var refused = await Assert.ThrowsAsync<ClientConnectException>(client.ConnectAsync);

                Assert.Equal(ClientConnectResult.HubTimeout, refused.Result);
                Assert.Equal(ClientDisconnectReason.ClientHelloTimeout, client.LastDisconnectReason);
                // Polls up to 50 × 100 ms for the server to notice the client's close;
                // ServeHubAsync removes the session in its finally block.
                for (var i = 0; i < 50 && _standIn.Server.SessionCount > sessions; i++)
                {
                    await Task.Delay(100);
                }

                Assert.True(_standIn.Server.SessionCount <= sessions);
            }
            finally
            {
                _standIn.Server.AnswerHello = true;
            }
        }

        [Fact]
        public async Task NamesResolveAtTheSite()
        {
            using var client = new MelvolinClient(_standIn.ServiceId, _standIn.AKey, "test");
            await client.ConnectAsync();

            // The expected values show the rules: GetIpv4OrIpV6 returns the IPv4 address for a
            // name with both families, falls back to IPv6 when only that exists, and throws
            // DnsException for an unknown name.
            Assert.Equal(new[] { IPAddress.Loopback }, await client.GetHostByNameAsync("webserver.lan"));
            Assert.Equal(IPAddress.Loopback, await client.GetIpv4OrIpV6("dualstack.lan"));
            Assert.Equal(IPAddress.IPv6Loopback, await client.GetIpv4OrIpV6("ipv6only.lan"));
            await Assert.ThrowsAsync<DnsException>(() => client.GetIpv4OrIpV6("unknown.lan"));
        }

        [Fact]
        public async Task HubDisconnectEndsSessionWithItsReason()
        {
            using var client = new MelvolinClient(_standIn.ServiceId, _standIn.AKey, "test");
            await client.ConnectAsync();
            // Continuations run asynchronously so the client's Closed callback is not held up by
            // the test's own code.
            var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            client.Closed += () => closed.TrySetResult();

            // The reason travels as a plain ushort in the disconnect indication, and the client
            // must report exactly that value back as its enum.
            await _standIn.Server.DisconnectAllSessionsAsync((ushort)ClientDisconnectReason.AccessRightsUpdated);
            await closed.Task.WaitAsync(Wait);

            Assert.False(client.IsConnected);
            Assert.Equal(ClientDisconnectReason.AccessRightsUpdated, client.LastDisconnectReason);
        }
    }
}
