/*
 * Exercises the socket types that run over a connected client. TcpConnection reaches a listener on
 * this machine, and TcpServer relays a local TCP client. UdpServer sends to a multicast group and
 * gets the reply back. Each test takes its own client from the fixture's ConnectAsync and disposes
 * it at the end. Data arrives through events, so the tests gather it in BlockingCollections and
 * take it with Wait as the timeout. A lost message then fails an assert.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Melvolin.ManagedClient.Test
{
    /// <summary>
    /// Sockets opened through the hub at the remote site (this machine's
    /// loopback): a TCP connection, a remote TCP server, and a UDP socket.
    /// </summary>
    [Collection(StandInCollection.Name)]
    public class RelayTest
    {
        /// <summary>
        /// Caps every take, accept and read, so no test can hang on a message that never comes.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly StandInFixture _standIn;

        public RelayTest(StandInFixture standIn)
        {
            _standIn = standIn;
        }

        [Fact]
        public async Task TcpConnectionEchoes()
        {
            // Port 0 lets the operating system choose a free port, which is read back from
            // LocalEndpoint.
            var site = new TcpListener(IPAddress.Loopback, 0);
            site.Start();
            // Writes back each chunk it reads, and stops only when ReadAsync returns 0 after the
            // far side closes; the await below depends on that end.
            var echo = Task.Run(async () =>
            {
                using var peer = await site.AcceptTcpClientAsync();
                var stream = peer.GetStream();
                var buffer = new byte[1024];
                int count;
                while ((count = await stream.ReadAsync(buffer)) > 0)
                {
                    await stream.WriteAsync(buffer.AsMemory(0, count));
                }
            });
            using var client = await _standIn.ConnectAsync();
            using var connection = new TcpConnection(client);
            var received = new BlockingCollection<byte[]>();
            connection.DataReceived += (c, data) => received.Add(data);

            // The connection reaches the echo listener through the hub, not directly.
            await connection.ConnectAsync("127.0.0.1", (ushort)((IPEndPoint)site.LocalEndpoint).Port);
            await connection.SendAsync(Encoding.ASCII.GetBytes("hello site"));

            // Only the first DataReceived chunk is taken, so the test expects all ten bytes back
            // in one piece.
            Assert.True(received.TryTake(out var answer, Wait));
            Assert.Equal("hello site", Encoding.ASCII.GetString(answer));
            // After CloseAsync the state must be Disconnected, and the echo task can finish only
            // once its peer sees the end of the stream.
            await connection.CloseAsync();
            Assert.Equal(ConnectionState.Disconnected, connection.State);
            await echo.WaitAsync(Wait);
            site.Stop();
        }

        [Fact]
        public async Task TcpConnectToClosedPortFails()
        {
            // Starting and stopping a listener yields a port that was free a moment ago and now
            // has no listener, so the connect through the hub is refused.
            var unused = new TcpListener(IPAddress.Loopback, 0);
            unused.Start();
            var port = (ushort)((IPEndPoint)unused.LocalEndpoint).Port;
            unused.Stop();
            using var client = await _standIn.ConnectAsync();
            using var connection = new TcpConnection(client);

            await Assert.ThrowsAsync<IpCommunicationException>(() => connection.ConnectAsync(IPAddress.Loopback, port));
        }

        [Fact]
        public async Task RemoteTcpServerAcceptsConnection()
        {
            using var client = await _standIn.ConnectAsync();
            using var server = new TcpServer(client);
            // RunContinuationsAsynchronously keeps the test's await from resuming inside the
            // server's event handler.
            var accepted = new TaskCompletionSource<TcpConnection>(TaskCreationOptions.RunContinuationsAsynchronously);
            var received = new BlockingCollection<byte[]>();
            server.OnNewConnection += connection =>
            {
                // Subscribed before the result is set, so the ping the test writes afterwards
                // cannot be missed.
                connection.DataReceived += (c, data) => received.Add(data);
                accepted.TrySetResult(connection);
            };

            // Port 0 again; LocalEndPoint then gives the address the peer connects to.
            await server.Start(0);
            using var peer = new TcpClient();
            await peer.ConnectAsync(server.LocalEndPoint);
            var connection = await accepted.Task.WaitAsync(Wait);
            await peer.GetStream().WriteAsync(Encoding.ASCII.GetBytes("ping"));
            Assert.True(received.TryTake(out var ping, Wait));
            await connection.SendAsync(Encoding.ASCII.GetBytes("pong"));
            var pong = new byte[4];
            // Waits for all four bytes of the reply, bounded by Wait.
            await peer.GetStream().ReadExactlyAsync(pong).AsTask().WaitAsync(Wait);
            peer.Close();

            Assert.Equal("ping", Encoding.ASCII.GetString(ping));
            Assert.Equal("pong", Encoding.ASCII.GetString(pong));
            Assert.Equal(IPAddress.Loopback, server.LocalEndPoint.Address);
            // After peer.Close the connection raises DataReceived with an empty array, which marks
            // the close; the state must then be Disconnected.
            Assert.True(received.TryTake(out var closed, Wait));
            Assert.Empty(closed);
            Assert.Equal(ConnectionState.Disconnected, connection.State);
        }

        [Fact]
        public async Task UdpSendsMulticastAndReceivesAnswer()
        {
            var group = IPAddress.Parse("239.255.77.77");
            // The peer binds to the group address on a chosen port and joins on the loopback
            // interface, so the datagram sent from this machine reaches it.
            using var peer = new UdpClient(new IPEndPoint(group, 0));
            peer.JoinMulticastGroup(group, IPAddress.Loopback);
            // The group address with the peer's port is the destination given to SendToAsync.
            var groupEndPoint = new IPEndPoint(group, ((IPEndPoint)peer.Client.LocalEndPoint).Port);
            using var client = await _standIn.ConnectAsync();
            using var udp = new UdpServer(client);
            var received = new BlockingCollection<(IPEndPoint From, byte[] Data)>();
            udp.DataReceived += (s, from, data) => received.Add((from, data));

            await udp.Start(0);
            await udp.SendToAsync(groupEndPoint, Encoding.ASCII.GetBytes("search"));
            var search = await peer.ReceiveAsync().WaitAsync(Wait);
            // The reply goes to the sender's endpoint, which must be the UdpServer's
            // LocalEndPoint, so the answer has to come back through it.
            await peer.SendAsync(Encoding.ASCII.GetBytes("found"), search.RemoteEndPoint);

            Assert.Equal("search", Encoding.ASCII.GetString(search.Buffer));
            Assert.Equal(udp.LocalEndPoint, search.RemoteEndPoint);
            Assert.True(received.TryTake(out var answer, Wait));
            Assert.Equal("found", Encoding.ASCII.GetString(answer.Data));
            // Only the sender's port is compared with the peer's port.
            Assert.Equal(((IPEndPoint)peer.Client.LocalEndPoint).Port, answer.From.Port);
        }
    }
}
