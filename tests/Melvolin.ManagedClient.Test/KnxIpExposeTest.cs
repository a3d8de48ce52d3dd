/*
 * Tests the KNX/IP expose path. Each test instance starts its own KnxIpInterfaceStandIn, opens a
 * UdpClient on a free loopback port that plays the ETS side, and points ServiceIdSettings at a
 * fresh temp directory; Dispose undoes all three. Most tests wrap a connected MelvolinClient in an
 * EtsClientHandler, expose, and wait until the handler lists the device with a proxy port. They
 * then send KNXnet/IP frames to that proxy over UDP or TCP (search, description, connect, state,
 * tunnelling, device configuration, disconnect) and check each reply. ReceiveAsync and
 * ReadFrameAsync pick replies out by service type and give up after 5 s. RecordedNotifications
 * collects connection ids so a test can check that every opened connection was closed.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Melvolin.ProtocolProxies;
using Melvolin.ProtocolProxies.KnxIp;
using Melvolin.ProtocolProxies.KnxIp.KnxIpMessages;
using Melvolin.ProtocolProxies.ProxyHandlers;
using Melvolin.ProtocolProxies.Settings;
using Melvolin.StandIn;
using Xunit;

namespace Melvolin.ManagedClient.Test
{
    /// <summary>
    /// KNX/IP expose through the stand-in hub: the KNXnet/IP interface stand-in (control endpoint
    /// 127.0.0.1:3711) is discovered, published on a local proxy port (from 35000, or as mapped in
    /// the settings) and a local client (the test in the part of ETS) talks to it.
    /// </summary>
    [Collection(StandInCollection.Name)]
    public sealed class KnxIpExposeTest : IDisposable
    {
        /// <summary>
        /// Device lists are searched by this port (KnxIpPort == DevicePort) to find the device
        /// among other published ones.
        /// </summary>
        const int DevicePort = 3711;
        /// <summary>
        /// Together with DevicePort, this MAC forms the KnxServerId under which proxy ports are
        /// mapped in the settings.
        /// </summary>
        const string DeviceMac = "02-00-00-00-37-11";
        const string DeviceName = "KNX StandIn Test";

        readonly StandInFixture _standIn;
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own device and
        /// its own ETS socket.
        /// </summary>
        readonly KnxIpInterfaceStandIn _device = new KnxIpInterfaceStandIn(DevicePort, DeviceName, DeviceMac);
        /// <summary>
        /// Bound to port 0, so the OS picks a free loopback port; EtsEndPoint reports it for use in
        /// HPAIs.
        /// </summary>
        readonly UdpClient _ets = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        /// <summary>
        /// A new GUID in "N" format makes a separate settings directory for each test instance.
        /// </summary>
        readonly string _settingsPath = Path.Combine(Path.GetTempPath(), "melvolin-knx-" + Guid.NewGuid().ToString("N"));

        public KnxIpExposeTest(StandInFixture standIn)
        {
            _standIn = standIn;
            _device.Start();
            // The path is replaced before Reset, so settings read later in the test are meant to
            // come from the empty temp directory.
            ServiceIdSettings.AppSpecificSettingsPath = _settingsPath;
            ServiceIdSettings.Reset();
        }

        public void Dispose()
        {
            _device.Dispose();
            _ets.Dispose();
            // Reset comes before the path is cleared, and the directory is deleted only if a test
            // actually saved something into it.
            ServiceIdSettings.Reset();
            ServiceIdSettings.AppSpecificSettingsPath = null;
            if (Directory.Exists(_settingsPath))
            {
                Directory.Delete(_settingsPath, true);
            }
        }

        /// <summary>
        /// The service id as the proxy keys its settings.
        /// </summary>
        ServiceId SettingsId => new ServiceId(_standIn.ServiceId.ToString(), true);

        /// <summary>
        /// The key the port mapping uses for this device.
        /// </summary>
        KnxServerId DeviceServerId => new KnxServerId(new MacAddress(DeviceMac), DevicePort);

        [Fact]
        public async Task ExposedDeviceIsFoundLocallyAndRelaysAnEtsSession()
        {
            // A port mapped earlier is saved in ServiceConfigs/<id>.config and used again.
            var settings = ServiceIdSettings.GetSettingsWithCache(SettingsId);
            // A port away from the defaults, so the assert on proxy.Port shows that the saved
            // mapping picked the port rather than normal allocation.
            settings.KnxIpSettings.KnxServerMapping = new[] {new KnxServer2LocalPort(DeviceServerId, 35170)};
            settings.Save();
            // Reset after Save makes the handler read the mapping back from disk. Assert.Single
            // checks that exactly one config file was written.
            ServiceIdSettings.Reset();
            Assert.Single(Directory.GetFiles(Path.Combine(_settingsPath, "ServiceConfigs"), "*.config"));

            using var client = new MelvolinClient(_standIn.User, _standIn.Password, _standIn.ServiceId, "knx-test");
            await client.ConnectAsync();
            var notifications = new RecordedNotifications();
            // The "RA - " argument appears as a prefix on the friendly names asserted below; a =>
            // a() runs dispatched actions inline.
            using var handler = new EtsClientHandler(client, line => { }, "RA - ", false, a => a(), notifications, true, false);
            var proxy = await ExposeAsync(handler);
            Assert.Equal(35170, proxy.Port);

            // A local search request is answered with the proxy endpoint.
            var search = new SearchRequest();
            // The HPAI names the ETS socket, so the answer comes back to _ets.
            search.Hpai.EndPoint = EtsEndPoint;
            await SendAsync(search, new IPEndPoint(IPAddress.Loopback, 3671));
            var found = await ReceiveAsync(data => SearchResponse.IsOfType(data), new SearchResponse(), r => r.Hpai.Port == 35170);
            Assert.Equal("RA - " + DeviceName, found.DeviceInfo.DeviceFriendlyName);

            // The description comes from the device, with its extended device information.
            var description = new DescriptionRequest();
            description.Hpai.EndPoint = EtsEndPoint;
            // The description request goes straight to the proxy endpoint.
            await SendAsync(description, proxy);
            var described = await ReceiveAsync(DescriptionResponse.IsOfType, new DescriptionResponse());
            Assert.Equal("RA - " + DeviceName, described.DeviceInfo.DeviceFriendlyName);
            Assert.NotNull(described.DeviceInfoContainer.ExtendedDeviceInfo);

            var channel = await ConnectAsync(proxy);
            // The connect must produce exactly one opened-connection notification.
            Assert.Single(notifications.Opened);

            var state = new ConnectionStateRequest {Channel = channel};
            state.ControlEndPoint.EndPoint = EtsEndPoint;
            await SendAsync(state, proxy);
            Assert.Equal(ErrorCodes.NoError, (await ReceiveAsync(ConnectionStateResponse.IsOfType, new ConnectionStateResponse())).Status);

            // Acknowledged, then confirmed (L_Data.con) by the device.
            var request = LDataRequest(channel);
            await SendAsync(request, proxy);
            var ack = await ReceiveAsync(TunnelingAck.IsOfType, new TunnelingAck());
            // The first tunnelling ack uses sequence counter 0 and echoes the channel.
            Assert.Equal((channel, 0, ErrorCodes.NoError), (ack.ConHeader.Channel, ack.ConHeader.SequenceCounter, ack.ConHeader.Status));
            var confirmation = await ReceiveAsync(TunnelingRequest.IsOfType, new TunnelingRequest());
            Assert.Equal(channel, confirmation.ConHeader.Channel);
            // The confirmation is the request telegram with its first byte, the cEMI message code,
            // changed from L_Data.req (0x11) to L_Data.con (0x2E).
            Assert.Equal(new byte[] {0x2E}.Concat(request.KnxTelegram.Skip(1)), confirmation.KnxTelegram);
            // KNXnet/IP expects every tunnelling request to be acked with its own sequence
            // counter; without this ack the confirmation counts as unanswered.
            var confirmationAck = new TunnelingAck();
            confirmationAck.ConHeader.Channel = channel;
            confirmationAck.ConHeader.SequenceCounter = confirmation.ConHeader.SequenceCounter;
            await SendAsync(confirmationAck, proxy);

            await DisconnectAsync(proxy, channel);
            // The same ids must appear in both queues, in the same order.
            Assert.Equal(notifications.Opened, notifications.Closed);
        }

        /// <summary>
        /// The device announces core version 2, so the proxy also takes TCP clients on its port;
        /// over TCP the answers come on the same connection and no tunnelling acks are sent.
        /// </summary>
        [Fact]
        public async Task TcpClientTunnelsThroughTheProxy()
        {
            // _standIn.ConnectAsync yields a MelvolinClient that is already connected.
            using var client = await _standIn.ConnectAsync();
            var notifications = new RecordedNotifications();
            using var handler = new EtsClientHandler(client, line => { }, "RA - ", false, a => a(), notifications, true, false);
            using var ets = new TcpClient();
            // The TCP client connects to the same endpoint that serves UDP.
            await ets.ConnectAsync(await ExposeAsync(handler));
            var stream = ets.GetStream();

            var connect = new ConnectRequest(ConnectionType.TunnelConnection, false);
            ((CRITunnel) connect.Cri).Layer = KnxLayer.TunnelLinkLayer;
            // Both HPAIs are marked TcpIpv4 and carry no address, so every answer goes back on
            // this connection.
            connect.ControlEndPoint.HostProtocol = HostProtocol.TcpIpv4;
            connect.DataEndPoint.HostProtocol = HostProtocol.TcpIpv4;
            // Only TotalLength bytes of the frame are written.
            await stream.WriteAsync(connect, 0, connect.TotalLength);
            var connected = new ConnectResponse(ConnectionType.TunnelConnection);
            connected.FromByteArray(await ReadFrameAsync(stream, ConnectResponse.IsOfType));
            Assert.Equal(ErrorCodes.NoError, connected.StatusCode);
            Assert.Single(notifications.Opened);

            var request = LDataRequest(connected.Channel);
            // Over TCP no TunnelingAck is awaited; the next frame read is the confirmation.
            await stream.WriteAsync(request, 0, request.TotalLength);
            var confirmation = new TunnelingRequest();
            confirmation.FromByteArray(await ReadFrameAsync(stream, TunnelingRequest.IsOfType));
            Assert.Equal(new byte[] {0x2E}.Concat(request.KnxTelegram.Skip(1)), confirmation.KnxTelegram);

            var disconnect = new DisconnectRequest {Channel = connected.Channel};
            disconnect.ControlEndPoint.HostProtocol = HostProtocol.TcpIpv4;
            await stream.WriteAsync(disconnect, 0, disconnect.TotalLength);
            // Byte 6, the first after the six-byte KNXnet/IP header, holds the channel id of the
            // disconnect response.
            Assert.Equal(connected.Channel, (await ReadFrameAsync(stream, DisconnectResponse.IsOfType))[6]);
            Assert.Equal(notifications.Opened, notifications.Closed);
        }

        [Fact]
        public async Task DeviceManagementConnectionReadsAPropertyOfTheInterface()
        {
            using var client = await _standIn.ConnectAsync();
            using var handler = new EtsClientHandler(client, line => { }, "RA - ", false, a => a(), new RecordedNotifications(), true, false);
            var proxy = await ExposeAsync(handler);
            // A device management connection: ConnectAsync sets a tunnel layer only for tunnel
            // CRIs.
            var channel = await ConnectAsync(proxy, ConnectionType.DeviceMgmtConnection);

            // M_PropRead.req: KNXnet/IP parameter object (11), instance 1, PID_KNX_INDIVIDUAL_ADDRESS
            // (52), one element from index 1.
            var request = new DeviceConfigRequest {KnxTelegram = new byte[] {0xFC, 0, 11, 1, 52, 0x10, 1}};
            request.ConHeader.Channel = channel;
            // TotalLength is raised by the telegram length so the sent frame includes the cEMI
            // bytes.
            request.TotalLength += (ushort) request.KnxTelegram.Length;
            await SendAsync(request, proxy);
            var ack = await ReceiveAsync(DeviceConfigAck.IsOfType, new DeviceConfigAck());
            Assert.Equal((channel, 0, ErrorCodes.NoError), (ack.ConHeader.Channel, ack.ConHeader.SequenceCounter, ack.ConHeader.Status));
            var confirmation = await ReceiveAsync(DeviceConfigRequest.IsOfType, new DeviceConfigRequest());
            // The confirmation carries message code 0xFB (M_PropRead.con), echoes the request, and
            // appends two data bytes.
            Assert.Equal(new byte[] {0xFB, 0, 11, 1, 52, 0x10, 1, 0x11, 0xFA}, confirmation.KnxTelegram);
            var confirmationAck = new DeviceConfigAck();
            confirmationAck.ConHeader.Channel = channel;
            confirmationAck.ConHeader.SequenceCounter = confirmation.ConHeader.SequenceCounter;
            // As with tunnelling, the device's confirmation is acked with its sequence counter.
            await SendAsync(confirmationAck, proxy);

            await DisconnectAsync(proxy, channel);
        }

        [Fact]
        public async Task ProxyManagerExposesDeviceOnLocalMachineAndReportsEtsConnections()
        {
            // BlockingCollection allows TryTake with a timeout while the manager adds texts from
            // its own threads.
            var opened = new BlockingCollection<string>();
            var closed = new BlockingCollection<string>();
            using var melvolin = new AutoReconnectMelvolinClient(_standIn.ServiceId, _standIn.User, _standIn.Password, "knx-test");
            var manager = new AutoReconnectProxyManager(melvolin, null, () => { }, line => { }, AutoReconnectProxyManager.KnxIpProxyMode.LocalMachine)
            {
                TestModeWithLocalDeviceSupport = true
            };
            manager.KnxIpConnectionOpened += opened.Add;
            manager.KnxIpConnectionClosed += closed.Add;
            try
            {
                melvolin.Start();
                // EtsKnxIpProxy is read with ?. because it may not exist yet while the manager is
                // still connecting.
                var device = await WaitForAsync(() => manager.EtsKnxIpProxy?.Devices.FirstOrDefault(d => d.KnxIpPort == DevicePort && d.ProxyIpPort != null));
                var proxy = new IPEndPoint(IPAddress.Loopback, device.ProxyIpPort.Value);

                // The port chosen for the device was saved and reads back from the config file.
                ServiceIdSettings.Reset();
                Assert.Equal((uint) proxy.Port, MacAddressIpPortMapper.GetMap(SettingsId).TryGetValue(DeviceServerId));

                var channel = await ConnectAsync(proxy);
                Assert.True(opened.TryTake(out var openedText, TimeSpan.FromSeconds(5)));
                // The opened text must name the device, and the closed text must equal it.
                Assert.Contains(DeviceName, openedText);
                await DisconnectAsync(proxy, channel);
                Assert.True(closed.TryTake(out var closedText, TimeSpan.FromSeconds(5)));
                Assert.Equal(openedText, closedText);
            }
            finally
            {
                // Close runs in finally so the manager stops even when an assert fails; the using
                // then disposes the client.
                manager.Close();
            }
        }

        /// <summary>
        /// A second expose on the same handler runs beside the first; unexposing closes both
        /// discoveries, so the site releases the socket of the first one.
        /// </summary>
        [Fact]
        public async Task UnexposeClosesTheDiscoveryOfAnEarlierExpose()
        {
            using var searches = new UdpClient(AddressFamily.InterNetwork);
            searches.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            searches.Client.Bind(new IPEndPoint(IPAddress.Parse("224.0.23.12"), 3671));
            searches.JoinMulticastGroup(IPAddress.Parse("224.0.23.12"), IPAddress.Loopback);
            using var client = await _standIn.ConnectAsync();
            using var handler = new EtsClientHandler(client, line => { }, "RA - ", false, a => a(), new RecordedNotifications(), true, false);
            await ExposeAsync(handler);
            var firstPort = await SearchRequestPortAsync(searches);
            // A second expose on the same handler. A different HPAI port shows that a second
            // discovery runs beside the first.
            Assert.True(string.IsNullOrEmpty(await handler.DoExposeWithoutContinuousDiscover(true)));
            Assert.NotEqual(firstPort, await SearchRequestPortAsync(searches));

            // Disposing unexposes. The test then checks that the first discovery's port is free
            // again.
            handler.Dispose();

            // Binding is retried every 100 ms; a SocketException returns null so WaitForAsync
            // tries again. The using closes the socket once the bind succeeds.
            using var rebound = await WaitForAsync(() =>
            {
                try
                {
                    return new UdpClient(new IPEndPoint(IPAddress.Loopback, firstPort));
                }
                catch (SocketException)
                {
                    return null;
                }
            });
        }

        /// <summary>
        /// Data on a remote UDP socket of the relay comes with that socket's connector port.
        /// </summary>
        [Fact]
        public async Task RemoteUdpDataCarriesTheConnectorPortOfItsSocket()
        {
            using var client = await _standIn.ConnectAsync();
            // Opens a UDP relay socket toward the device's control port; LocalPort is the port it
            // reports as its own.
            var remote = new MelvolinUdpTcpConnection(client, Protocol.Udp, new IPEndPoint(IPAddress.Loopback, DevicePort), false);
            var reported = new TaskCompletionSource<ushort>();
            remote.OnDataHandler += (source, data, port) => reported.TrySetResult(port);

            // A single byte is sent to the relay's LocalPort from the ETS socket.
            await _ets.SendAsync(new byte[] {1}, 1, new IPEndPoint(IPAddress.Loopback, remote.LocalPort));

            // The port passed to OnDataHandler must equal LocalPort.
            Assert.Equal(remote.LocalPort, await reported.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            // closed off the test's own context, as the proxy does
            await Task.Run(remote.Dispose);
        }

        IPEndPoint EtsEndPoint => (IPEndPoint) _ets.Client.LocalEndPoint;

        /// <summary>
        /// The HPAI port of the next search request sent to the KNX/IP search group.
        /// </summary>
        static async Task<int> SearchRequestPortAsync(UdpClient searches)
        {
            for (;;)
            {
                // Datagrams of other types on the group are skipped. Each receive gives up after 5
                // s with a TimeoutException, which fails the test.
                var data = (await searches.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer;
                if (SearchRequest.IsOfType(data))
                {
                    var request = new SearchRequest();
                    request.FromByteArray(data);
                    return request.Hpai.Port;
                }
            }
        }

        /// <summary>
        /// Exposes the stand-in device and gives its local proxy endpoint.
        /// </summary>
        async Task<IPEndPoint> ExposeAsync(EtsClientHandler handler)
        {
            // A null or empty string from the expose call means it succeeded; any other text fails
            // the assert.
            Assert.True(string.IsNullOrEmpty(await handler.DoExposeWithoutContinuousDiscover(true)));
            // The device is listed before its proxy port is set, so the wait also requires
            // ProxyIpPort.
            var device = await WaitForAsync(() => handler.Devices.FirstOrDefault(d => d.KnxIpPort == DevicePort && d.ProxyIpPort != null));
            return new IPEndPoint(IPAddress.Loopback, device.ProxyIpPort.Value);
        }

        /// <summary>
        /// L_Data.req of a group write.
        /// </summary>
        static TunnelingRequest LDataRequest(byte channel)
        {
            // The first byte 0x11 is the cEMI L_Data.req message code; the tests compare
            // confirmations against bytes after it.
            var request = new TunnelingRequest {KnxTelegram = new byte[] {0x11, 0, 0xBC, 0xE0, 0x11, 0xFB, 0x08, 0x01, 0x01, 0x00, 0x81}};
            request.ConHeader.Channel = channel;
            // Raises the header-only length by the telegram length, as in the device-configuration
            // test.
            request.TotalLength += (ushort) request.KnxTelegram.Length;
            return request;
        }

        async Task<byte> ConnectAsync(IPEndPoint proxy, ConnectionType type = ConnectionType.TunnelConnection)
        {
            var connect = new ConnectRequest(type, false);
            // Only a tunnel connection has a CRI with a layer; a device management connect is sent
            // unchanged.
            if (connect.Cri is CRITunnel tunnel)
            {
                tunnel.Layer = KnxLayer.TunnelLinkLayer;
            }
            // Both HPAIs name the ETS socket so control and data replies come back to _ets.
            connect.ControlEndPoint.EndPoint = EtsEndPoint;
            connect.DataEndPoint.EndPoint = EtsEndPoint;
            await SendAsync(connect, proxy);
            var connected = await ReceiveAsync(ConnectResponse.IsOfType, new ConnectResponse(type));
            Assert.Equal(ErrorCodes.NoError, connected.StatusCode);
            // The client is to send its tunnelling requests to the proxy, not to the device.
            Assert.Equal(proxy, connected.DataEndPoint.EndPoint);
            return connected.Channel;
        }

        async Task DisconnectAsync(IPEndPoint proxy, byte channel)
        {
            var disconnect = new DisconnectRequest {Channel = channel};
            disconnect.ControlEndPoint.EndPoint = EtsEndPoint;
            await SendAsync(disconnect, proxy);
            var disconnected = await ReceiveAsync(DisconnectResponse.IsOfType, new DisconnectResponse());
            // The disconnect response must echo the channel and report NoError.
            Assert.Equal((channel, ErrorCodes.NoError), (disconnected.Channel, disconnected.Status));
        }

        async Task SendAsync(Header message, IPEndPoint target)
        {
            // Only TotalLength bytes of the message are sent as the datagram.
            await _ets.SendAsync(message, message.TotalLength, target);
        }

        /// <summary>
        /// The next datagram of the expected type that matches; others are skipped.
        /// </summary>
        async Task<T> ReceiveAsync<T>(Func<byte[], bool> isOfType, T message, Func<T, bool> matches = null) where T : Header
        {
            for (;;)
            {
                // A reply that never comes ends in a TimeoutException after 5 s; a datagram of
                // another type or one failing matches is skipped. The given message object is
                // filled in again for each candidate.
                var data = (await _ets.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer;
                if (isOfType(data))
                {
                    message.FromByteArray(data);
                    if (matches == null || matches(message))
                    {
                        return message;
                    }
                }
            }
        }

        /// <summary>
        /// The next frame on the TCP stream, each as long as its header says; it must be of the
        /// expected type.
        /// </summary>
        static async Task<byte[]> ReadFrameAsync(NetworkStream stream, Func<byte[], bool> isOfType)
        {
            var header = new byte[Header.Length];
            // The fixed header is read first because it carries the frame's total length.
            await stream.ReadExactlyAsync(header).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
            // Header.MakeUShort reads the KNXnet/IP total-length field at offset 4. The frame
            // buffer is sized to that length, and the rest of the frame is read into it after the
            // copied header.
            var frame = new byte[Header.MakeUShort(header, 4)];
            header.CopyTo(frame, 0);
            await stream.ReadExactlyAsync(frame.AsMemory(Header.Length)).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
            // On a type mismatch, the assert message shows the service type that actually arrived.
            Assert.True(isOfType(frame), Header.TryGetServiceTypeIdAsString(frame));
            return frame;
        }

        static async Task<T> WaitForAsync<T>(Func<T> find) where T : class
        {
            // Polls up to 100 × 100 ms, roughly 10 s, for find to return something other than
            // null.
            for (var tries = 0; tries < 100; tries++)
            {
                var found = find();
                if (found != null)
                {
                    return found;
                }
                await Task.Delay(100);
            }

            throw new TimeoutException("KNX/IP device was not published");
        }

        sealed class RecordedNotifications : IConnectionNotifications
        {
            /// <summary>
            /// Concurrent queues, because the handler reports connections from its own threads
            /// while the test reads them.
            /// </summary>
            public readonly ConcurrentQueue<string> Opened = new ConcurrentQueue<string>();
            public readonly ConcurrentQueue<string> Closed = new ConcurrentQueue<string>();

            public void AddOpenedConnection(string id, string type, string details) => Opened.Enqueue(id);

            public void RemoveOpenedConnection(string id) => Closed.Enqueue(id);
        }
    }
}
