using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Melvolin.ManagedClient;
using Melvolin.ProtocolProxies.KnxIp.KnxIpMessages;

namespace Melvolin.ProtocolProxies.KnxIp
{
    /// <summary>
    /// The tunnel relay between local KNXnet/IP clients (ETS) and one remote KNX/IP device.
    /// Over UDP one local socket serves every client: each connect, description or search request
    /// gets its own socket at the remote site through the hub, and the endpoints in the messages
    /// are rewritten so that the client talks to the local socket and the device to the remote
    /// one. Over TCP one accepted client is relayed to one TCP connection to the device. Channels
    /// and sequence counters stay those of the client and the device; in optimistic mode the
    /// tunnelling acks are made on each side (here for the client, at the remote site for the
    /// device) and not relayed.
    /// </summary>
    internal class KnxIpConnection : IDisposable
    {
        static readonly IAnyLog Log = Logging.GetLogger(typeof(KnxIpConnection));

        /// <summary>
        /// KNXnet/IP CONNECTION_ALIVE_TIME: a tunnel without traffic for this long is dropped.
        /// </summary>
        static readonly TimeSpan ConnectionAliveTime = TimeSpan.FromSeconds(120);

        /// <summary>
        /// A connect, description or search request waits this long for its answer.
        /// </summary>
        static readonly TimeSpan RequestAliveTime = TimeSpan.FromSeconds(10);

        readonly ActiveKnxConnections _activeConnections;
        readonly bool _performOptimistic;
        readonly IConnectionNotifications _connectionNotifications;
        readonly KnxIpDevice _device;
        readonly Func<string, string> _createFriendlyName;
        readonly MelvolinClient _melvolinClient;
        readonly UdpTcpServer _localSocket;
        readonly Dictionary<ActiveKnxConnection, MelvolinUdpTcpConnection> _remoteConnections = new Dictionary<ActiveKnxConnection, MelvolinUdpTcpConnection>();

        /// <summary>
        /// TCP only: the single relayed connection and the bytes of frames not yet complete.
        /// </summary>
        ActiveKnxConnection _tcpRelay;
        readonly List<byte> _localTcpBytes = new List<byte>();
        readonly List<byte> _remoteTcpBytes = new List<byte>();
        volatile bool _localTcpClosed;

        Timer _aliveTimer;
        volatile bool _isDisposed;

        /// <summary>
        /// Binds the local socket; throws SocketException when the endpoint is in use.
        /// </summary>
        public KnxIpConnection(ActiveKnxConnections activeConnections, bool performOptimistic, IPEndPoint localBind, Protocol protocol, IConnectionNotifications connectionNotifications, KnxIpDevice device, Func<string, string> createFriendlyName, MelvolinClient melvolinClient)
            : this(activeConnections, performOptimistic, new UdpTcpServer(localBind, protocol), connectionNotifications, device, createFriendlyName, melvolinClient)
        {
        }

        public KnxIpConnection(ActiveKnxConnections activeConnections, bool performOptimistic, TcpClient tcpClient, IConnectionNotifications connectionNotifications, KnxIpDevice device, Func<string, string> createFriendlyName, MelvolinClient melvolinClient)
            : this(activeConnections, performOptimistic, new UdpTcpServer(tcpClient), connectionNotifications, device, createFriendlyName, melvolinClient)
        {
            _localSocket.OnTcpClientClosed += (local, remote) => _localTcpClosed = true;
        }

        KnxIpConnection(ActiveKnxConnections activeConnections, bool performOptimistic, UdpTcpServer localSocket, IConnectionNotifications connectionNotifications, KnxIpDevice device, Func<string, string> createFriendlyName, MelvolinClient melvolinClient)
        {
            _activeConnections = activeConnections;
            _performOptimistic = performOptimistic;
            _localSocket = localSocket;
            _connectionNotifications = connectionNotifications;
            _device = device;
            _createFriendlyName = createFriendlyName;
            _melvolinClient = melvolinClient;
        }

        /// <summary>
        /// Fired when the local TCP client or its remote connection closed (never for UDP, nor
        /// after Dispose).
        /// </summary>
        public event Action<KnxIpConnection> OnConnectionClosed;

        public IPEndPoint LocalEndPoint => _localSocket.LocalEndPoint;

        IPEndPoint DeviceControlEndPoint => new IPEndPoint(_device.IpAddress, (int) _device.KnxIpPort);

        public override string ToString()
        {
            return $"KnxIpConnection {_localSocket} to {_device.Name}";
        }

        public void Start()
        {
            new Thread(ReceiveLoop) {Name = ToString(), IsBackground = true}.Start();
            if (_localSocket.IsUdpConnection)
            {
                _aliveTimer = new Timer(state => DropIdleConnections(), null, RequestAliveTime, RequestAliveTime);
            }
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            _aliveTimer?.Dispose();
            _localSocket.Dispose();
            foreach (var con in _activeConnections.FindByAddedBy(this))
            {
                Close(con, true);
            }
        }

        void ReceiveLoop()
        {
            if (!_localSocket.IsUdpConnection)
            {
                _tcpRelay = new ActiveKnxConnection
                {
                    AddedBy = this,
                    Protocol = Protocol.Tcp,
                    LocalEndPoint = LocalEndPoint,
                    ClientControlEndPoint = _localSocket.TcpClientEndpoint,
                    ClientDataEndPoint = _localSocket.TcpClientEndpoint,
                    Channel = ActiveKnxConnection.ChannellessTcp
                };
                if (!OpenRemote(_tcpRelay))
                {
                    _localSocket.ClientDisconnected();
                }
            }

            while (!_isDisposed && !_localTcpClosed)
            {
                IPEndPoint sender = null;
                byte[] data;
                try
                {
                    data = _localSocket.Receive(ref sender, out _);
                }
                catch (Exception e)
                {
                    if (!_isDisposed)
                    {
                        Log.ErrorFormat("{0} stops receiving: {1}", this, e.Message);
                    }
                    break;
                }

                try
                {
                    if (data.Length == 0)
                    {
                        // A closed socket, an ICMP reset or a TCP read timeout; the loop
                        // condition tells them apart.
                    }
                    else if (_localSocket.IsUdpConnection)
                    {
                        OnLocalUdpData(data, sender);
                    }
                    else
                    {
                        foreach (var frame in TakeFrames(_localTcpBytes, data))
                        {
                            SendToRemote(_tcpRelay, DeviceControlEndPoint, frame);
                            if (DisconnectResponse.IsOfType(frame))
                            {
                                EndTunnel(_tcpRelay);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.ErrorFormat("{0} failed on local data {1} from {2}: {3}", this, Header.TryGetServiceTypeIdAsString(data), sender, e);
                }
            }

            if (!_localSocket.IsUdpConnection && !_isDisposed)
            {
                OnConnectionClosed?.Invoke(this);
            }
        }

        void OnLocalUdpData(byte[] data, IPEndPoint sender)
        {
            if (ConnectRequest.IsOfType(data))
            {
                OnLocalConnectRequest(data, sender);
            }
            else if (ConnectionStateRequest.IsOfType(data))
            {
                var request = new ConnectionStateRequest();
                request.FromByteArray(data);
                var con = FindTunnel(request.Channel);
                if (con == null)
                {
                    // Unknown channel: the client learns that its tunnel is gone.
                    var response = new ConnectionStateResponse {Channel = request.Channel, Status = ErrorCodes.ConnectionId};
                    _localSocket.SendUdp(response, response.TotalLength, ResolveEndPoint(request.ControlEndPoint, sender));
                    return;
                }

                request.ControlEndPoint.EndPoint = con.RemoteConnectorEndPoint;
                SendToRemote(con, DeviceControlEndPoint, request);
            }
            else if (DisconnectRequest.IsOfType(data))
            {
                var request = new DisconnectRequest();
                request.FromByteArray(data);
                var con = FindTunnel(request.Channel);
                if (con == null)
                {
                    var response = new DisconnectResponse {Channel = request.Channel, Status = ErrorCodes.ConnectionId};
                    _localSocket.SendUdp(response, response.TotalLength, ResolveEndPoint(request.ControlEndPoint, sender));
                    return;
                }

                request.ControlEndPoint.EndPoint = con.RemoteConnectorEndPoint;
                SendToRemote(con, DeviceControlEndPoint, request);
            }
            else if (DisconnectResponse.IsOfType(data))
            {
                // The answer to a disconnect started by the device ends the tunnel.
                var con = FindTunnel(data[6]);
                if (con != null)
                {
                    SendToRemote(con, DeviceControlEndPoint, data);
                    EndTunnel(con);
                }
            }
            else if (DescriptionRequest.IsOfType(data))
            {
                var request = new DescriptionRequest();
                request.FromByteArray(data);
                OnLocalRequest(request, request.Hpai, sender);
            }
            else if (SearchRequest.IsOfType(data) || SearchRequestExtended.IsOfType(data))
            {
                var request = SearchRequest.IsOfType(data) ? new SearchRequest() : new SearchRequestExtended();
                request.FromByteArray(data);
                OnLocalRequest(request, request.Hpai, sender);
            }
            else if (TunnelingRequest.IsOfType(data) || TunnelingAck.IsOfType(data) || TunnelingFeatureGet.IsOfType(data) || TunnelingFeatureSet.IsOfType(data)
                     || DeviceConfigRequest.IsOfType(data) || DeviceConfigAck.IsOfType(data))
            {
                OnLocalChannelData(data);
            }
            else
            {
                Log.InfoFormat("{0} drops unexpected {1} from {2}", this, Header.TryGetServiceTypeIdAsString(data), sender);
            }
        }

        void OnLocalConnectRequest(byte[] data, IPEndPoint sender)
        {
            var request = new ConnectRequest(ConnectionType.TunnelConnection, false);
            request.FromByteArray(data);
            var control = ResolveEndPoint(request.ControlEndPoint, sender);

            // A repeated request that is not answered yet goes out on the connection of the first.
            var con = _activeConnections.Find(c => c.AddedBy == this && c.Channel == ActiveKnxConnection.InitPhase && c.ClientControlEndPoint.Equals(control));
            if (con == null)
            {
                con = new ActiveKnxConnection
                {
                    AddedBy = this,
                    Protocol = Protocol.Udp,
                    LocalEndPoint = LocalEndPoint,
                    ClientControlEndPoint = control,
                    ClientDataEndPoint = ResolveEndPoint(request.DataEndPoint, sender),
                    UseNat = !control.Equals(request.ControlEndPoint.EndPoint)
                };
                if (!OpenRemote(con))
                {
                    // The device cannot be reached: answered as a device without a free tunnel.
                    var response = new ConnectResponse(request.Cri.ConnectionType) {StatusCode = ErrorCodes.NoMoreConnections};
                    con.SendToLocalClient(response, _localSocket, true);
                    return;
                }
            }

            request.ControlEndPoint.EndPoint = con.RemoteConnectorEndPoint;
            request.DataEndPoint.EndPoint = con.RemoteConnectorEndPoint;
            SendToRemote(con, DeviceControlEndPoint, request);
        }

        /// <summary>
        /// A description or search request gets a connection of its own, without channel, until
        /// the answer arrives.
        /// </summary>
        void OnLocalRequest(Header request, HpaIv4 hpai, IPEndPoint sender)
        {
            var control = ResolveEndPoint(hpai, sender);
            var con = new ActiveKnxConnection
            {
                AddedBy = this,
                Protocol = Protocol.Udp,
                LocalEndPoint = LocalEndPoint,
                ClientControlEndPoint = control,
                ClientDataEndPoint = control,
                UseNat = !control.Equals(hpai.EndPoint),
                Channel = ActiveKnxConnection.ChannellessUdp
            };
            if (OpenRemote(con))
            {
                hpai.EndPoint = con.RemoteConnectorEndPoint;
                SendToRemote(con, DeviceControlEndPoint, request);
            }
        }

        /// <summary>
        /// Tunnelling, tunnelling feature and device configuration services: the connection
        /// header's channel (byte 7) names the tunnel, and they go to the device's data endpoint.
        /// </summary>
        void OnLocalChannelData(byte[] data)
        {
            var con = FindTunnel(data[7]);
            if (con == null)
            {
                Log.InfoFormat("{0} drops {1} for unknown channel {2}", this, Header.TryGetServiceTypeIdAsString(data), data[7]);
                return;
            }

            if (_performOptimistic)
            {
                if (TunnelingAck.IsOfType(data))
                {
                    // The remote site has acknowledged the device's request already.
                    return;
                }

                if (!DeviceConfigRequest.IsOfType(data) && !DeviceConfigAck.IsOfType(data))
                {
                    var ack = new TunnelingAck();
                    ack.ConHeader.Channel = data[7];
                    ack.ConHeader.SequenceCounter = data[8];
                    con.SendToLocalClient(ack, _localSocket, false);
                }
            }

            SendToRemote(con, con.RemoteDeviceEndPoint, data);
        }

        void OnRemoteData(ActiveKnxConnection con, IPEndPoint source, byte[] data)
        {
            try
            {
                if (data == null || data.Length == 0)
                {
                    Log.InfoFormat("{0}: remote socket of {1} closed", this, con);
                    if (con.IsTcp)
                    {
                        _localSocket.ClientDisconnected();
                    }
                    else
                    {
                        Close(con, false);
                    }
                    return;
                }

                if (con.IsTcp)
                {
                    foreach (var frame in TakeFrames(_remoteTcpBytes, data))
                    {
                        OnRemoteFrame(con, source, frame);
                    }
                }
                else
                {
                    OnRemoteFrame(con, source, data);
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat("{0} failed on remote data {1} from {2}: {3}", this, Header.TryGetServiceTypeIdAsString(data), source, e);
            }
        }

        void OnRemoteFrame(ActiveKnxConnection con, IPEndPoint source, byte[] frame)
        {
            con.LastUse = DateTime.UtcNow;
            if (ConnectResponse.IsOfType(frame))
            {
                OnRemoteConnectResponse(con, source, frame);
            }
            else if (DescriptionResponse.IsOfType(frame))
            {
                var response = new DescriptionResponse();
                response.FromByteArray(frame);
                Rename(response.DeviceInfo);
                response.TotalLength = (ushort) (Header.Length + response.DeviceInfoContainer.Length);
                AnswerRequest(con, response);
            }
            else if (SearchResponse.IsOfType(frame) || SearchResponseExtended.IsOfType(frame))
            {
                var response = SearchResponse.IsOfType(frame) ? new SearchResponse() : new SearchResponseExtended();
                response.FromByteArray(frame);
                if (con.IsUdp)
                {
                    response.Hpai.EndPoint = con.LocalEndPoint;
                }
                Rename(response.DeviceInfo);
                response.TotalLength = (ushort) (Header.Length + HpaIv4.Length + response.DeviceInfoContainer.Length);
                AnswerRequest(con, response);
            }
            else if (DisconnectRequest.IsOfType(frame) && con.IsUdp)
            {
                // The device ends the tunnel: the client is to answer the proxy.
                var request = new DisconnectRequest();
                request.FromByteArray(frame);
                request.ControlEndPoint.EndPoint = con.LocalEndPoint;
                con.SendToLocalClient(request, _localSocket, true);
            }
            else if (DisconnectResponse.IsOfType(frame))
            {
                EndTunnel(con);
                con.SendToLocalClient(frame, _localSocket, true);
            }
            else if (ConnectionStateResponse.IsOfType(frame) || DisconnectRequest.IsOfType(frame))
            {
                con.SendToLocalClient(frame, _localSocket, true);
            }
            else if (TunnelingAck.IsOfType(frame) && _performOptimistic && con.IsUdp)
            {
                // The client's request was acknowledged here already.
            }
            else
            {
                con.SendToLocalClient(frame, _localSocket, false);
            }
        }

        void OnRemoteConnectResponse(ActiveKnxConnection con, IPEndPoint source, byte[] frame)
        {
            var response = new ConnectResponse(ConnectionType.TunnelConnection);
            response.FromByteArray(frame);
            if (response.StatusCode != ErrorCodes.NoError || response.DataEndPoint == null)
            {
                con.SendToLocalClient(response, _localSocket, true);
                if (con.IsUdp)
                {
                    Close(con, false);
                }
                return;
            }

            // A tunnel of ours that the device has already given up keeps its channel until it is
            // closed; the device hands that channel out again, so the old entry goes now.
            foreach (var stale in _activeConnections.FindByAddedBy(this).Where(c => c != con && c.IsUdp && c.Channel == response.Channel))
            {
                Close(stale, false);
            }

            con.Channel = response.Channel;
            con.RemoteDeviceEndPoint = ResolveEndPoint(response.DataEndPoint, source);
            if (con.IsUdp)
            {
                response.DataEndPoint.EndPoint = con.LocalEndPoint;
            }

            _connectionNotifications?.AddOpenedConnection(con.Id, $"KNX/IP {response.Crd.ConnectionType}", $"{con.ClientControlEndPoint} - {_device.Name}");
            con.SendToLocalClient(response, _localSocket, true);
        }

        void AnswerRequest(ActiveKnxConnection con, Header response)
        {
            con.SendToLocalClient(response, _localSocket, true);
            if (con.Channel == ActiveKnxConnection.ChannellessUdp)
            {
                Close(con, false);
            }
        }

        void Rename(DeviceInfoDescription deviceInfo)
        {
            if (deviceInfo != null)
            {
                deviceInfo.DeviceFriendlyName = _createFriendlyName(deviceInfo.DeviceFriendlyName);
            }
        }

        ActiveKnxConnection FindTunnel(byte channel)
        {
            return _activeConnections.Find(c => c.AddedBy == this && c.IsUdp && c.Channel == channel);
        }

        /// <summary>
        /// An HPAI with address or port 0 asks for the answer to go where the request came from
        /// (NAT).
        /// </summary>
        static IPEndPoint ResolveEndPoint(HpaIv4 hpai, IPEndPoint sender)
        {
            return IPAddress.Any.Equals(hpai.IpAddress) || hpai.Port == 0 ? sender : hpai.EndPoint;
        }

        /// <summary>
        /// Opens the connection's socket at the remote site and adds the connection; false when
        /// the hub could not open it.
        /// </summary>
        bool OpenRemote(ActiveKnxConnection con)
        {
            MelvolinUdpTcpConnection remote;
            try
            {
                remote = new MelvolinUdpTcpConnection(_melvolinClient, con.Protocol, DeviceControlEndPoint, _performOptimistic && con.IsUdp);
            }
            catch (Exception e)
            {
                Log.ErrorFormat("{0} could not open a remote socket to {1}: {2}", this, DeviceControlEndPoint, e.Message);
                return false;
            }

            con.RemoteConnectorEndPoint = new IPEndPoint(_melvolinClient.RemoteIp ?? remote.LocalAddress, remote.LocalPort);
            lock (_remoteConnections)
            {
                _remoteConnections[con] = remote;
            }
            remote.OnDataHandler += (source, data, port) => OnRemoteData(con, source, data);
            _activeConnections.Add(con);
            if (_isDisposed)
            {
                // Dispose ran while the hub opened the socket and did not see this connection.
                Close(con, true);
                return false;
            }

            return true;
        }

        void SendToRemote(ActiveKnxConnection con, IPEndPoint target, byte[] data)
        {
            MelvolinUdpTcpConnection remote;
            lock (_remoteConnections)
            {
                _remoteConnections.TryGetValue(con, out remote);
            }

            if (remote != null)
            {
                con.LastUse = DateTime.UtcNow;
                remote.SendToAsync(target, data);
            }
        }

        /// <summary>
        /// A disconnect ends the tunnel: over UDP with its connection, over TCP the connection
        /// stays for the next tunnel.
        /// </summary>
        void EndTunnel(ActiveKnxConnection con)
        {
            if (con.IsUdp)
            {
                Close(con, false);
            }
            else if (con.Channel >= 0)
            {
                _connectionNotifications?.RemoveOpenedConnection(con.Id);
                con.Channel = ActiveKnxConnection.ChannellessTcp;
            }
        }

        /// <summary>
        /// Removes the connection and closes its remote socket; off the calling thread unless
        /// waited for, since the hub's answer to the close arrives on the thread that delivers
        /// remote data.
        /// </summary>
        void Close(ActiveKnxConnection con, bool wait)
        {
            if (!_activeConnections.Remove(con))
            {
                return;
            }

            if (con.Channel >= 0)
            {
                _connectionNotifications?.RemoveOpenedConnection(con.Id);
            }

            MelvolinUdpTcpConnection remote;
            lock (_remoteConnections)
            {
                _remoteConnections.Remove(con, out remote);
            }

            if (remote != null)
            {
                if (wait)
                {
                    remote.Dispose();
                }
                else
                {
                    Task.Run(() => remote.Dispose());
                }
            }
        }

        void DropIdleConnections()
        {
            foreach (var con in _activeConnections.FindByAddedBy(this))
            {
                if (DateTime.UtcNow - con.LastUse > (con.Channel >= 0 ? ConnectionAliveTime : RequestAliveTime))
                {
                    Log.InfoFormat("{0} drops idle {1}", this, con);
                    Close(con, false);
                }
            }
        }

        /// <summary>
        /// Cuts the complete frames (by the header's total length) from the bytes received so far
        /// over TCP.
        /// </summary>
        static List<byte[]> TakeFrames(List<byte> buffer, byte[] data)
        {
            var frames = new List<byte[]>();
            buffer.AddRange(data);
            while (buffer.Count >= Header.Length)
            {
                var length = (buffer[4] << 8) | buffer[5];
                if (length < Header.Length)
                {
                    Log.ErrorFormat("dropping {0} bytes of non-KNXnet/IP TCP data", buffer.Count);
                    buffer.Clear();
                }
                else if (buffer.Count >= length)
                {
                    frames.Add(buffer.GetRange(0, length).ToArray());
                    buffer.RemoveRange(0, length);
                }
                else
                {
                    break;
                }
            }

            return frames;
        }
    }
}
