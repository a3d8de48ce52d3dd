/*
 * Checks the answers the KNX/IP relay gives by itself when its device cannot be reached, so no hub
 * is needed. xUnit builds a new instance for each test, so each test gets its own relay on a free
 * loopback UDP port and its own UdpClient playing the ETS side. ExchangeAsync sends one request
 * and returns the first datagram that comes back. The TCP tests build their own relay or server
 * around a real loopback connection and judge the outcome by events, callbacks and end of stream.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Melvolin.ProtocolProxies.KnxIp;
using Melvolin.ProtocolProxies.KnxIp.KnxIpMessages;
using Xunit;

namespace Melvolin.ManagedClient.Test
{
    /// <summary>
    /// Rules of the KNX/IP relay that need no hub: answers it gives on its own to a local client.
    /// </summary>
    public sealed class KnxIpRelayRulesTest : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, and requests carry this socket's endpoint as
        /// their reply address.
        /// </summary>
        readonly UdpClient _ets = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        readonly KnxIpConnection _relay;

        // No hub client: every remote socket fails to open, as for a device out of reach.
        readonly KnxIpDevice _device = new KnxIpDevice(null, new SearchResponse()) {Name = "unreachable", IpAddress = IPAddress.Loopback, KnxIpPort = 3719};

        public KnxIpRelayRulesTest()
        {
            _relay = new KnxIpConnection(new ActiveKnxConnections(), false, new IPEndPoint(IPAddress.Loopback, 0), Protocol.Udp, null, _device, name => name, null);
            // Started here so the relay is listening before any test sends to its LocalEndPoint.
            _relay.Start();
        }

        public void Dispose()
        {
            _relay.Dispose();
            _ets.Dispose();
        }

        /// <summary>
        /// The cast is needed because Socket.LocalEndPoint is typed as the base EndPoint.
        /// </summary>
        IPEndPoint EtsEndPoint => (IPEndPoint) _ets.Client.LocalEndPoint;

        async Task<byte[]> ExchangeAsync(Header request)
        {
            // Passing the Header where SendAsync takes bytes relies on its conversion to a byte
            // array, and TotalLength is the number of bytes sent.
            await _ets.SendAsync(request, request.TotalLength, _relay.LocalEndPoint);
            // WaitAsync throws TimeoutException after five seconds, so a relay that stays silent
            // fails the test instead of hanging it.
            return (await _ets.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer;
        }

        [Fact]
        public async Task ConnectToUnreachableDeviceIsRefusedWithACompleteConnectResponse()
        {
            var type = ConnectionType.TunnelConnection;
            var request = new ConnectRequest(type, false);
            request.ControlEndPoint.EndPoint = EtsEndPoint;
            request.DataEndPoint.EndPoint = EtsEndPoint;

            var data = await ExchangeAsync(request);

            // A refusal still has the full layout: a 6-byte header, the channel and status bytes,
            // an 8-byte data endpoint and a 4-byte CRD add up to 20.
            Assert.Equal(20, data.Length);
            Assert.True(ConnectResponse.IsOfType(data));
            var response = new ConnectResponse(type);
            response.FromByteArray(data);
            Assert.Equal(ErrorCodes.NoMoreConnections, response.StatusCode);
            // The CRD in the refusal repeats the connection type the request asked for.
            Assert.Equal(type, response.Crd.ConnectionType);
        }

        [Fact]
        public async Task ConnectionStateOfUnknownChannelIsAnsweredWithConnectionIdError()
        {
            // Channel 9 was never opened on this fresh relay.
            var request = new ConnectionStateRequest {Channel = 9};
            request.ControlEndPoint.EndPoint = EtsEndPoint;

            var response = new ConnectionStateResponse();
            response.FromByteArray(await ExchangeAsync(request));

            Assert.Equal(9, response.Channel);
            Assert.Equal(ErrorCodes.ConnectionId, response.Status);
        }

        [Fact]
        public async Task TcpClientOfUnreachableDeviceIsClosedAndReported()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using var ets = new TcpClient();
            await ets.ConnectAsync((IPEndPoint) listener.LocalEndpoint);
            var closed = new TaskCompletionSource<KnxIpConnection>();
            using var relay = new KnxIpConnection(new ActiveKnxConnections(), false, await listener.AcceptTcpClientAsync(), null, _device, name => name, null);
            // Stopping the listener does not close the connection it already accepted.
            listener.Stop();
            // Subscribed before Start, so a close raised right away is not missed.
            relay.OnConnectionClosed += closed.SetResult;

            relay.Start();

            Assert.Same(relay, await closed.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            // A read of 0 bytes is end of stream, so the relay closed its side of the connection.
            Assert.Equal(0, await ets.GetStream().ReadAsync(new byte[16]).AsTask().WaitAsync(TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public async Task TcpServerTakesTheNextClientAfterOneFailedToSetUp()
        {
            // Binding to port 0 and stopping again gives a port number for the server below.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var endPoint = (IPEndPoint) free.LocalEndpoint;
            free.Stop();
            // RunContinuationsAsynchronously keeps the awaiting test from running inline inside
            // the server's callback.
            var taken = new TaskCompletionSource<TcpClient>(TaskCreationOptions.RunContinuationsAsynchronously);
            var clients = 0;
            using var server = new KnxIpTcpServer(endPoint, tcpClient =>
            {
                // The first accepted client makes the callback throw, and later ones complete the
                // task.
                if (++clients == 1)
                {
                    throw new InvalidOperationException("setup failed");
                }
                taken.SetResult(tcpClient);
            });

            using var failing = new TcpClient();
            await failing.ConnectAsync(endPoint);
            // The client whose setup threw sees end of stream, so the server closed it.
            Assert.Equal(0, await failing.GetStream().ReadAsync(new byte[16]).AsTask().WaitAsync(TimeSpan.FromSeconds(5)));
            using var next = new TcpClient();
            await next.ConnectAsync(endPoint);
            // Completing within five seconds shows the server went on accepting after the failure.
            using var accepted = await taken.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }
    }
}
