// Stand-in for a KNXnet/IP interface (a KNX IP tunnelling interface on a TP line) at the remote
// site, on 127.0.0.1 only. It is not a real KNX device and has no bus behind it: it answers search
// requests (multicast 224.0.23.12:3671 received through 127.0.0.1, and unicast at its control
// endpoint), description requests, tunnel connect requests, connection-state requests, tunnelling
// requests (an ack, then its own L_Data.con back as a tunnelling request) and disconnect requests,
// keeping real state per tunnel (channel, endpoints, sequence counters). Its control endpoint is its
// own port (3700 by default), apart from the proxies' local ports (3671, 35000 and up).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Melvolin.StandIn
{
    /// <summary>
    /// A KNXnet/IP tunnelling interface on loopback (core, device management and tunnelling v1,
    /// UDP only). Start and Stop can be called from tests in-process or from the program.
    /// </summary>
    public sealed class KnxIpInterfaceStandIn : IDisposable
    {
        const int MaxTunnels = 4;
        static readonly IPAddress SearchGroup = IPAddress.Parse("224.0.23.12");
        static readonly byte[] EmptyHpai = new byte[8];

        readonly object _lock = new object();
        readonly Dictionary<byte, Tunnel> _tunnels = new Dictionary<byte, Tunnel>();
        readonly byte[] _macAddress;
        UdpClient _control;
        UdpClient _search;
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
            Receive(_control, _stop.Token);
            Receive(_search, _stop.Token);
        }

        public void Stop()
        {
            _stop?.Cancel();
            _control?.Dispose();
            _search?.Dispose();
            lock (_lock)
            {
                _tunnels.Clear();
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
                        Handle(received.Buffer, received.RemoteEndPoint);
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

        void Handle(byte[] data, IPEndPoint sender)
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
                        Send(Frame(service + 1, Hpai(ControlEndPoint), dibs), Target(data, 6, sender));
                    }
                    break;
                case 0x0203: // DESCRIPTION_REQUEST
                    if (data.Length == 14)
                    {
                        Send(Frame(0x0204, DeviceInfoDib(), ServiceFamiliesDib(), ExtendedDeviceInfoDib()), Target(data, 6, sender));
                    }
                    break;
                case 0x0205: // CONNECT_REQUEST
                    if (data.Length >= 24)
                    {
                        Connect(data, sender);
                    }
                    break;
                case 0x0207: // CONNECTIONSTATE_REQUEST
                case 0x0209: // DISCONNECT_REQUEST
                    if (data.Length == 16)
                    {
                        bool known;
                        lock (_lock)
                        {
                            known = service == 0x0207 ? _tunnels.ContainsKey(data[6]) : _tunnels.Remove(data[6]);
                        }
                        // E_CONNECTION_ID for an unknown channel.
                        Send(Frame(service + 1, new[] {data[6], (byte) (known ? 0x00 : 0x21)}), Target(data, 8, sender));
                    }
                    break;
                case 0x0420: // TUNNELLING_REQUEST
                    if (data.Length > 10)
                    {
                        Tunnelling(data);
                    }
                    break;
            }
        }

        void Connect(byte[] data, IPEndPoint sender)
        {
            // CRI at 22: length, connection type (4 = tunnel), KNX layer (2 = link layer).
            if (data[23] != 0x04 || data[24] != 0x02)
            {
                Send(Frame(0x0206, new byte[] {0, 0x22}), Target(data, 6, sender)); // E_CONNECTION_TYPE
                return;
            }

            byte channel = 0;
            lock (_lock)
            {
                if (_tunnels.Count < MaxTunnels)
                {
                    channel = 1;
                    while (_tunnels.ContainsKey(channel))
                    {
                        channel++;
                    }
                    _tunnels[channel] = new Tunnel {DataEndPoint = Target(data, 14, sender)};
                }
            }

            if (channel == 0)
            {
                Send(Frame(0x0206, new byte[] {0, 0x24}), Target(data, 6, sender)); // E_NO_MORE_CONNECTIONS
                return;
            }

            var tunnelAddress = (ushort) (IndividualAddress + channel);
            Send(Frame(0x0206, new byte[] {channel, 0}, Hpai(ControlEndPoint), new byte[] {4, 4, (byte) (tunnelAddress >> 8), (byte) tunnelAddress}), Target(data, 6, sender));
        }

        /// <summary>
        /// A request with the expected sequence number is acknowledged and an L_Data.req (0x11) is
        /// confirmed with an L_Data.con (0x2E); a repeat of the last one is acknowledged again and
        /// dropped, anything else is dropped.
        /// </summary>
        void Tunnelling(byte[] data)
        {
            var channel = data[7];
            var sequence = data[8];
            Tunnel tunnel;
            byte[] confirmation = null;
            lock (_lock)
            {
                if (!_tunnels.TryGetValue(channel, out tunnel))
                {
                    return;
                }

                if (sequence == tunnel.ReceiveSequence)
                {
                    tunnel.ReceiveSequence++;
                    if (data[10] == 0x11)
                    {
                        var cemi = new byte[data.Length - 10];
                        Array.Copy(data, 10, cemi, 0, cemi.Length);
                        cemi[0] = 0x2E;
                        confirmation = Frame(0x0420, new byte[] {4, channel, tunnel.SendSequence++, 0}, cemi);
                    }
                }
                else if (sequence != (byte) (tunnel.ReceiveSequence - 1))
                {
                    return;
                }
            }

            Send(Frame(0x0421, new byte[] {4, channel, sequence, 0}), tunnel.DataEndPoint);
            if (confirmation != null)
            {
                Send(confirmation, tunnel.DataEndPoint);
            }
        }

        void Send(byte[] frame, IPEndPoint target)
        {
            try
            {
                _control.Send(frame, frame.Length, target);
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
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
            var hpai = (byte[]) EmptyHpai.Clone();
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
            var name = Encoding.Latin1.GetBytes(FriendlyName);
            Array.Copy(name, 0, dib, 24, Math.Min(30, name.Length));
            return dib;
        }

        /// <summary>
        /// Core and tunnelling, each version 1.
        /// </summary>
        static byte[] ServiceFamiliesDib() => new byte[] {6, 0x02, 0x02, 1, 0x04, 1};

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

        sealed class Tunnel
        {
            public IPEndPoint DataEndPoint;
            public byte ReceiveSequence;
            public byte SendSequence;
        }
    }
}
