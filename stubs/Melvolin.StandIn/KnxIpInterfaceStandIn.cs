// Stand-in for a KNXnet/IP interface (a KNX IP tunnelling interface on a TP line) at the remote
// site, on 127.0.0.1 only. It is not a real KNX device and has no bus behind it: it answers search
// requests (multicast 224.0.23.12:3671 received through 127.0.0.1, and unicast at its control
// endpoint), description requests, connect requests for tunnels and device management connections,
// connection-state requests, tunnelling requests (its own L_Data.con comes back as a tunnelling
// request), device configuration requests (an M_PropRead.req is answered with an M_PropRead.con of
// its own individual address, serial number or friendly name) and disconnect requests, keeping real
// state per connection (channel, endpoints, sequence counters). It serves them over UDP, with acks,
// and over TCP, without acks, each answer on the TCP connection its request came on. Its control
// endpoint is its own port (3700 by default), apart from the proxies' local ports (3671, 35000 and
// up).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Melvolin.StandIn
{
    /// <summary>
    /// A KNXnet/IP tunnelling interface on loopback (core v2, device management and tunnelling v1,
    /// over UDP and TCP). Start and Stop can be called from tests in-process or from the program.
    /// </summary>
    public sealed class KnxIpInterfaceStandIn : IDisposable
    {
        const int MaxConnections = 4;
        static readonly IPAddress SearchGroup = IPAddress.Parse("224.0.23.12");

        /// <summary>
        /// The HPAI of a TCP peer: protocol code 2, zero address and port.
        /// </summary>
        static readonly byte[] RouteBackHpai = {8, 2, 0, 0, 0, 0, 0, 0};

        readonly object _lock = new object();
        readonly Dictionary<byte, Connection> _connections = new Dictionary<byte, Connection>();
        readonly byte[] _macAddress;
        UdpClient _control;
        UdpClient _search;
        TcpListener _tcp;
        CancellationTokenSource _stop;

        /// <param name="controlPort">Port of the control (and data) endpoint on 127.0.0.1.</param>
        /// <param name="friendlyName">Device name in search and description responses (up to 30 characters).</param>
        /// <param name="macAddress">MAC address as six hex bytes, e.g. "02-00-00-00-37-00".</param>
        public KnxIpInterfaceStandIn(int controlPort = 3700, string friendlyName = "KNX IP Interface StandIn", string macAddress = "02-00-00-00-37-00")
        {
            ControlEndPoint = new IPEndPoint(IPAddress.Loopback, controlPort);
            FriendlyName = friendlyName;
            _macAddress = Convert.FromHexString(macAddress.Replace("-", "").Replace(":", ""));
        }

        public IPEndPoint ControlEndPoint { get; }

        public string FriendlyName { get; }

        /// <summary>
        /// Individual address of the interface (1.1.250); tunnels get 1.1.251 and up.
        /// </summary>
        public ushort IndividualAddress => 0x11FA;

        public void Start()
        {
            _stop = new CancellationTokenSource();
            _control = new UdpClient(ControlEndPoint);
            _search = new UdpClient(AddressFamily.InterNetwork);
            _search.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // Bound to the group itself, so unicast to port 3671 (the proxies' local discovery)
            // never reaches this socket.
            _search.Client.Bind(new IPEndPoint(SearchGroup, 3671));
            _search.JoinMulticastGroup(SearchGroup, IPAddress.Loopback);
            _tcp = new TcpListener(ControlEndPoint);
            _tcp.Start();
            Receive(_control, _stop.Token);
            Receive(_search, _stop.Token);
            Accept(_stop.Token);
        }

        public void Stop()
        {
            _stop?.Cancel();
            _control?.Dispose();
            _search?.Dispose();
            _tcp?.Stop();
            lock (_lock)
            {
                _connections.Clear();
            }
        }

        public void Dispose() => Stop();

        void Receive(UdpClient socket, CancellationToken token)
        {
            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        var received = await socket.ReceiveAsync(token);
                        Handle(received.Buffer, received.RemoteEndPoint, null);
                    }
                    catch (Exception e) when (e is OperationCanceledException || e is ObjectDisposedException)
                    {
                        return;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"KNX/IP stand-in: {e.Message}");
                    }
                }
            });
        }

        void Accept(CancellationToken token)
        {
            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        _ = ServeTcpAsync(await _tcp.AcceptTcpClientAsync(token), token);
                    }
                    catch (Exception e) when (e is OperationCanceledException || e is ObjectDisposedException || e is SocketException)
                    {
                        return;
                    }
                }
            });
        }

        /// <summary>
        /// One TCP client: its frames one after the other, each as long as its header says. Its
        /// connections end with it.
        /// </summary>
        async Task ServeTcpAsync(TcpClient client, CancellationToken token)
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    var header = new byte[6];
                    for (;;)
                    {
                        await stream.ReadExactlyAsync(header, token);
                        var frame = new byte[Math.Max(6, (header[4] << 8) | header[5])];
                        header.CopyTo(frame, 0);
                        await stream.ReadExactlyAsync(frame.AsMemory(6), token);
                        Handle(frame, (IPEndPoint) client.Client.RemoteEndPoint, stream);
                    }
                }
                catch (Exception e) when (e is IOException || e is OperationCanceledException || e is ObjectDisposedException)
                {
                }
                finally
                {
                    lock (_lock)
                    {
                        foreach (var channel in _connections.Where(c => c.Value.Stream == stream).Select(c => c.Key).ToList())
                        {
                            _connections.Remove(channel);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One frame from a UDP sender, or from a TCP client when <paramref name="stream"/> is its
        /// connection: answers go back on that connection, else to the request's HPAI.
        /// </summary>
        void Handle(byte[] data, IPEndPoint sender, NetworkStream stream)
        {
            if (data.Length < 6 || data[0] != 6 || data[1] != 0x10 || ((data[4] << 8) | data[5]) != data.Length)
            {
                return;
            }

            var service = (data[2] << 8) | data[3];
            switch (service)
            {
                case 0x0201: // SEARCH_REQUEST
                case 0x020B: // SEARCH_REQUEST_EXTENDED
                    if (data.Length >= 14)
                    {
                        var dibs = service == 0x0201 ? Concat(DeviceInfoDib(), ServiceFamiliesDib()) : Concat(DeviceInfoDib(), ServiceFamiliesDib(), ExtendedDeviceInfoDib());
                        Send(Frame(service + 1, Hpai(ControlEndPoint), dibs), Target(data, 6, sender), stream);
                    }
                    break;
                case 0x0203: // DESCRIPTION_REQUEST
                    if (data.Length == 14)
                    {
                        Send(Frame(0x0204, DeviceInfoDib(), ServiceFamiliesDib(), ExtendedDeviceInfoDib()), Target(data, 6, sender), stream);
                    }
                    break;
                case 0x0205: // CONNECT_REQUEST
                    if (data.Length >= 24)
                    {
                        Connect(data, sender, stream);
                    }
                    break;
                case 0x0207: // CONNECTIONSTATE_REQUEST
                case 0x0209: // DISCONNECT_REQUEST
                    if (data.Length == 16)
                    {
                        bool known;
                        lock (_lock)
                        {
                            known = Find(data[6], stream) != null && (service == 0x0207 || _connections.Remove(data[6]));
                        }
                        // E_CONNECTION_ID for an unknown channel.
                        Send(Frame(service + 1, new[] {data[6], (byte) (known ? 0x00 : 0x21)}), Target(data, 8, sender), stream);
                    }
                    break;
                case 0x0310: // DEVICE_CONFIGURATION_REQUEST
                case 0x0420: // TUNNELLING_REQUEST
                    if (data.Length > 10)
                    {
                        ChannelRequest(data, service, stream);
                    }
                    break;
            }
        }

        void Connect(byte[] data, IPEndPoint sender, NetworkStream stream)
        {
            // CRI at 22: length, connection type (3 = device management; 4 = tunnel, then the KNX
            // layer, 2 = link layer).
            var isManagement = data[22] == 2 && data[23] == 0x03;
            if (!isManagement && (data.Length < 26 || data[23] != 0x04 || data[24] != 0x02))
            {
                Send(Frame(0x0206, new byte[] {0, 0x22}), Target(data, 6, sender), stream); // E_CONNECTION_TYPE
                return;
            }

            byte channel = 0;
            lock (_lock)
            {
                if (_connections.Count < MaxConnections)
                {
                    channel = 1;
                    while (_connections.ContainsKey(channel))
                    {
                        channel++;
                    }
                    _connections[channel] = new Connection {DataEndPoint = Target(data, 14, sender), Stream = stream, IsManagement = isManagement};
                }
            }

            if (channel == 0)
            {
                Send(Frame(0x0206, new byte[] {0, 0x24}), Target(data, 6, sender), stream); // E_NO_MORE_CONNECTIONS
                return;
            }

            var tunnelAddress = (ushort) (IndividualAddress + channel);
            var crd = isManagement ? new byte[] {2, 3} : new byte[] {4, 4, (byte) (tunnelAddress >> 8), (byte) tunnelAddress};
            Send(Frame(0x0206, new byte[] {channel, 0}, stream == null ? Hpai(ControlEndPoint) : RouteBackHpai, crd), Target(data, 6, sender), stream);
        }

        /// <summary>
        /// The connection on the channel, when it was opened over the same TCP connection (or both
        /// over UDP). Called under the lock.
        /// </summary>
        Connection Find(byte channel, NetworkStream stream)
        {
            return _connections.TryGetValue(channel, out var connection) && connection.Stream == stream ? connection : null;
        }

        /// <summary>
        /// A tunnelling request on a tunnel or a device configuration request on a device
        /// management connection. Over UDP, one with the expected sequence number is acknowledged
        /// and answered, a repeat of the last one is acknowledged again and dropped, anything else
        /// is dropped; over TCP there are no acks and each one is answered. The answer is sent as
        /// a request of the same service.
        /// </summary>
        void ChannelRequest(byte[] data, int service, NetworkStream stream)
        {
            var channel = data[7];
            var sequence = data[8];
            Connection connection;
            byte[] answer = null;
            lock (_lock)
            {
                connection = Find(channel, stream);
                if (connection == null || connection.IsManagement != (service == 0x0310))
                {
                    return;
                }

                if (stream != null || sequence == connection.ReceiveSequence)
                {
                    connection.ReceiveSequence++;
                    var cemi = Answer(data.AsSpan(10).ToArray());
                    if (cemi != null)
                    {
                        answer = Frame(service, new byte[] {4, channel, connection.SendSequence++, 0}, cemi);
                    }
                }
                else if (sequence != (byte) (connection.ReceiveSequence - 1))
                {
                    return;
                }
            }

            if (stream == null)
            {
                Send(Frame(service + 1, new byte[] {4, channel, sequence, 0}), connection.DataEndPoint, null);
            }
            if (answer != null)
            {
                Send(answer, connection.DataEndPoint, stream);
            }
        }

        /// <summary>
        /// An L_Data.req (0x11) is confirmed with an L_Data.con (0x2E), an M_PropRead.req (0xFC)
        /// with an M_PropRead.con (0xFB); other cEMI messages get no answer.
        /// </summary>
        byte[] Answer(byte[] cemi)
        {
            if (cemi[0] == 0x11)
            {
                cemi[0] = 0x2E;
                return cemi;
            }

            return cemi[0] == 0xFC && cemi.Length == 7 ? PropertyRead(cemi) : null;
        }

        /// <summary>
        /// M_PropRead.req: object type, object instance, property id, then the number of elements
        /// (4 bits) and the start index (12 bits). The M_PropRead.con carries the elements read
        /// from the interface's own values, or no elements and error code 0x07 (void DP) for a
        /// property it does not have or elements beyond its end.
        /// </summary>
        byte[] PropertyRead(byte[] request)
        {
            var (value, elementSize) = (((request[1] << 8) | request[2]), request[4]) switch
            {
                (0, 11) => (_macAddress, 6), // device object: PID_SERIAL_NUMBER
                (11, 52) => (new[] {(byte) (IndividualAddress >> 8), (byte) IndividualAddress}, 2), // KNXnet/IP parameter object: PID_KNX_INDIVIDUAL_ADDRESS
                (11, 76) => (FriendlyNameField(), 1), // KNXnet/IP parameter object: PID_FRIENDLY_NAME
                _ => (null, 1)
            };
            var count = request[5] >> 4;
            var start = ((request[5] & 0x0F) << 8) | request[6];
            var elements = new byte[] {0x07};
            if (value != null && start > 0 && (start - 1 + count) * elementSize <= value.Length)
            {
                elements = value.AsSpan((start - 1) * elementSize, count * elementSize).ToArray();
            }
            else
            {
                count = 0;
            }

            request[0] = 0xFB;
            request[5] = (byte) ((count << 4) | (start >> 8));
            return Concat(request, elements);
        }

        /// <summary>
        /// On the TCP connection when there is one, else by UDP to the target.
        /// </summary>
        void Send(byte[] frame, IPEndPoint target, NetworkStream stream)
        {
            try
            {
                if (stream != null)
                {
                    stream.Write(frame);
                }
                else
                {
                    _control.Send(frame, frame.Length, target);
                }
            }
            catch (Exception e) when (e is SocketException || e is IOException || e is ObjectDisposedException)
            {
                Console.WriteLine($"KNX/IP stand-in: sending to {target} failed: {e.Message}");
            }
        }

        /// <summary>
        /// The endpoint of the HPAI at offset, or the sender when it is 0.0.0.0:0 (NAT).
        /// </summary>
        static IPEndPoint Target(byte[] data, int offset, IPEndPoint sender)
        {
            var address = new IPAddress(new ReadOnlySpan<byte>(data, offset + 2, 4));
            var port = (data[offset + 6] << 8) | data[offset + 7];
            return IPAddress.Any.Equals(address) || port == 0 ? sender : new IPEndPoint(address, port);
        }

        static byte[] Hpai(IPEndPoint endPoint)
        {
            var hpai = new byte[8];
            hpai[0] = 8;
            hpai[1] = 1; // UDP over IPv4
            endPoint.Address.GetAddressBytes().CopyTo(hpai, 2);
            hpai[6] = (byte) (endPoint.Port >> 8);
            hpai[7] = (byte) endPoint.Port;
            return hpai;
        }

        byte[] DeviceInfoDib()
        {
            var dib = new byte[54];
            dib[0] = 54;
            dib[1] = 0x01; // DEVICE_INFO
            dib[2] = 0x02; // TP1
            dib[4] = (byte) (IndividualAddress >> 8);
            dib[5] = (byte) IndividualAddress;
            _macAddress.CopyTo(dib, 8); // serial number, taken from the MAC
            SearchGroup.GetAddressBytes().CopyTo(dib, 14);
            _macAddress.CopyTo(dib, 18);
            FriendlyNameField().CopyTo(dib, 24);
            return dib;
        }

        /// <summary>
        /// The friendly name in its 30 bytes, Latin-1, cut or padded with zeros.
        /// </summary>
        byte[] FriendlyNameField()
        {
            var name = new byte[30];
            Encoding.Latin1.GetBytes(FriendlyName, 0, Math.Min(30, FriendlyName.Length), name, 0);
            return name;
        }

        /// <summary>
        /// Core version 2 (TCP), device management and tunnelling version 1.
        /// </summary>
        static byte[] ServiceFamiliesDib() => new byte[] {8, 0x02, 0x02, 2, 0x03, 1, 0x04, 1};

        /// <summary>
        /// Medium status OK, max APDU 254, mask version 0x091A (TP1 IP interface).
        /// </summary>
        static byte[] ExtendedDeviceInfoDib() => new byte[] {8, 0x08, 0x01, 0, 0, 254, 0x09, 0x1A};

        static byte[] Frame(int service, params byte[][] parts)
        {
            var body = Concat(parts);
            var frame = new byte[6 + body.Length];
            frame[0] = 6;
            frame[1] = 0x10;
            frame[2] = (byte) (service >> 8);
            frame[3] = (byte) service;
            frame[4] = (byte) (frame.Length >> 8);
            frame[5] = (byte) frame.Length;
            body.CopyTo(frame, 6);
            return frame;
        }

        static byte[] Concat(params byte[][] parts)
        {
            var result = new List<byte>();
            foreach (var part in parts)
            {
                result.AddRange(part);
            }
            return result.ToArray();
        }

        /// <summary>
        /// A tunnel or a device management connection; over TCP, <see cref="Stream"/> is the TCP
        /// connection it belongs to.
        /// </summary>
        sealed class Connection
        {
            public IPEndPoint DataEndPoint;
            public NetworkStream Stream;
            public bool IsManagement;
            public byte ReceiveSequence;
            public byte SendSequence;
        }
    }
}
