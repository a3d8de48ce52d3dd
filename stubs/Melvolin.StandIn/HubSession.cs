// Stand-in for the service's hub (not the real service): one client session on the hub's
// WebSocket. This machine's loopback plays the remote site: every socket the client opens through
// the hub becomes a real socket on 127.0.0.1, and multicast leaves through 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Melvolin.StandIn
{
    /// <summary>
    /// Runs one hub session: the hello with its session ticket, then name lookups and the relayed
    /// TCP/UDP sockets, until either side closes. Socket numbers are this session's own.
    /// </summary>
    internal sealed class HubSession
    {
        private const ushort StatusSuccess = 0;
        private const ushort StatusSessionTicketError = 1;

        private readonly WebSocket _webSocket;
        private readonly PortalApi _portal;
        private readonly StandInData _data;
        private readonly byte _clientId;
        private readonly ILogger _log;
        private readonly bool _answerHello;
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private readonly CancellationTokenSource _end = new CancellationTokenSource();
        private readonly Dictionary<ushort, Socket> _sockets = new Dictionary<ushort, Socket>();
        private ushort _lastSocket;

        public HubSession(WebSocket webSocket, PortalApi portal, StandInData data, byte clientId, ILogger log, bool answerHello)
        {
            _answerHello = answerHello;
            _webSocket = webSocket;
            _portal = portal;
            _data = data;
            _clientId = clientId;
            _log = log;
        }

        /// <summary>
        /// Serves the session until the WebSocket ends; then closes every relayed socket.
        /// </summary>
        public async Task RunAsync()
        {
            try
            {
                if (!await HelloAsync(await ReceiveAsync()))
                {
                    return;
                }

                for (var frame = await ReceiveAsync(); frame != null; frame = await ReceiveAsync())
                {
                    try
                    {
                        await HandleAsync(new HubMessageReader(frame));
                    }
                    catch (InvalidDataException e)
                    {
                        _log.LogWarning("client #{Id}: malformed message: {Message}", _clientId, e.Message);
                    }
                }
            }
            catch (Exception e) when (e is WebSocketException || e is OperationCanceledException)
            {
                _log.LogInformation("client #{Id}: session ended: {Message}", _clientId, e.Message);
            }
            finally
            {
                _end.Cancel();
                lock (_sockets)
                {
                    foreach (var socket in _sockets.Values)
                    {
                        Close(socket);
                    }

                    _sockets.Clear();
                }
            }
        }

        /// <summary>
        /// Test hook: ends the session without a close handshake, as a lost connection would.
        /// </summary>
        public void Drop()
        {
            _webSocket.Abort();
        }

        /// <summary>
        /// Test hook: tells the client the hub ends the session for <paramref name="reason"/>
        /// (a ClientDisconnectReason number), then closes the WebSocket.
        /// </summary>
        public async Task DisconnectAsync(ushort reason)
        {
            await SendAsync(new HubMessageWriter(HubOpcode.DisconnectClientIndication, _clientId, 0).UInt16(reason));
            await _sendLock.WaitAsync();
            try
            {
                await _webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "disconnected by hub", CancellationToken.None);
            }
            catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException)
            {
            }
            finally
            {
                _sendLock.Release();
            }

            // The session ends on the client's close frame, or is aborted if none comes.
            _end.CancelAfter(TimeSpan.FromSeconds(2));
        }

        private async Task<bool> HelloAsync(byte[] frame)
        {
            if (frame == null)
            {
                return false;
            }

            var hello = new HubMessageReader(frame);
            if (!_answerHello)
            {
                // test hook: the hello gets no answer; the session waits for the client's close
                while (await ReceiveAsync() != null)
                {
                }

                return false;
            }

            if (hello.Opcode != HubOpcode.HelloClientRequest)
            {
                await _webSocket.CloseAsync(WebSocketCloseStatus.ProtocolError, "hello expected", CancellationToken.None);
                return false;
            }

            var userAgent = hello.ReadString();
            var fullServiceId = hello.ReadString();
            var service = _portal.RedeemTicket(hello.ReadString(), fullServiceId);
            var response = new HubMessageWriter(HubOpcode.HelloClientResponse, _clientId, hello.MessageId);
            if (service == null)
            {
                _log.LogInformation("client #{Id} ({Agent}): session ticket refused for {Service}", _clientId, userAgent, fullServiceId);
                await SendAsync(response.UInt16(StatusSessionTicketError).UInt16(0).String("").String("").Byte(0));
                await _webSocket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "session ticket error", CancellationToken.None);
                return false;
            }

            _log.LogInformation("client #{Id} ({Agent}): connected to {Service}", _clientId, userAgent, service.Id);
            response.UInt16(StatusSuccess).UInt16(_data.KeepaliveSeconds).String(_data.HubVersion).String(service.ServiceVersion)
                .Byte((byte)service.Capabilities.Count);
            service.Capabilities.ForEach(c => response.Byte(c));
            await SendAsync(response);
            return true;
        }

        private async Task HandleAsync(HubMessageReader message)
        {
            switch (message.Opcode)
            {
                case HubOpcode.GetHostByNameRequest:
                    var addresses = Resolve(message.ReadString());
                    var answer = new HubMessageWriter(HubOpcode.GetHostByNameResponse, _clientId, message.MessageId)
                        .Byte((byte)addresses.Count);
                    addresses.ForEach(a => answer.Ip(a));
                    await SendAsync(answer);
                    break;
                case HubOpcode.ConnectTcpRequest:
                    await ConnectTcpAsync(message, message.ReadUInt16(), message.ReadIp());
                    break;
                case HubOpcode.StartTcpServerRequest:
                    await StartTcpServerAsync(message, message.ReadUInt16(), message.ReadIp());
                    break;
                case HubOpcode.SendTcpRequest:
                    var tcp = Find(message.Socket);
                    if (tcp != null)
                    {
                        try
                        {
                            await tcp.SendAsync(message.ReadRest(), _end.Token);
                        }
                        catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                        {
                            _log.LogInformation("client #{Id}: send on socket #{Socket} failed: {Message}", _clientId, message.Socket, e.Message);
                        }
                    }

                    // answered also for a socket that is gone, so the sender does not wait
                    await SendAsync(Reply(HubOpcode.SendTcpResponse, message));
                    break;
                case HubOpcode.StartUdpServerRequest:
                    // The flags that follow (knxIpLocalAck, listenBroadcast, notListenOnLocalAddress)
                    // are not acted on: searches (KNX, SSDP) leave as multicast through 127.0.0.1 and
                    // their answers come back unicast to this socket; no service reports KnxIpLocalAck.
                    await StartUdpAsync(message, message.ReadUInt16(), message.ReadIp());
                    break;
                case HubOpcode.SendUdpToRequest:
                    var targetPort = message.ReadUInt16();
                    await SendUdpAsync(message, new IPEndPoint(message.ReadIp(), targetPort), message.ReadRest());
                    break;
                case HubOpcode.CloseSocketRequest:
                    Close(Remove(message.Socket));
                    await SendAsync(Reply(HubOpcode.CloseSocketResponse, message));
                    break;
                default:
                    _log.LogWarning("client #{Id}: unexpected message {Opcode}", _clientId, message.Opcode);
                    break;
            }
        }

        /// <summary>
        /// "" is the site's own address; other names come from the data file's hosts table only.
        /// </summary>
        private List<IPAddress> Resolve(string name)
        {
            if (name.Length == 0)
            {
                return new List<IPAddress> { IPAddress.Loopback };
            }

            // an address literal stands for itself, as with a resolver
            if (IPAddress.TryParse(name, out var literal))
            {
                return new List<IPAddress> { literal };
            }

            var entry = _data.Hosts.FirstOrDefault(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            return entry.Value?.Select(IPAddress.Parse).ToList() ?? new List<IPAddress>();
        }

        private async Task ConnectTcpAsync(HubMessageReader request, ushort port, IPAddress address)
        {
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                if (!IPAddress.IsLoopback(address))
                {
                    throw new SocketException((int)SocketError.NetworkUnreachable);
                }

                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await socket.ConnectAsync(new IPEndPoint(address, port), timeout.Token);
            }
            catch (Exception e) when (e is SocketException || e is OperationCanceledException)
            {
                _log.LogInformation("client #{Id}: connect to {Address}:{Port} failed: {Message}", _clientId, address, port, e.Message);
                socket.Dispose();
                var any = address.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any;
                await SendAsync(new HubMessageWriter(HubOpcode.ConnectTcpResponse, _clientId, request.MessageId)
                    .UInt16(0).Ip(address).UInt16(0).Ip(any));
                return;
            }

            var id = Add(socket);
            var local = (IPEndPoint)socket.LocalEndPoint;
            await SendAsync(new HubMessageWriter(HubOpcode.ConnectTcpResponse, _clientId, request.MessageId, id)
                .UInt16(port).Ip(address).UInt16((ushort)local.Port).Ip(local.Address));
            _ = RelayTcpAsync(id, socket);
        }

        private async Task StartTcpServerAsync(HubMessageReader request, ushort port, IPAddress address)
        {
            var loopback = address.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Loopback : IPAddress.Loopback;
            var listener = new Socket(loopback.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                listener.Bind(new IPEndPoint(loopback, port));
                listener.Listen();
            }
            catch (SocketException e)
            {
                _log.LogInformation("client #{Id}: listen on port {Port} failed: {Message}", _clientId, port, e.Message);
                listener.Dispose();
                await SendAsync(new HubMessageWriter(HubOpcode.StartTcpServerResponse, _clientId, request.MessageId)
                    .UInt16(0).Ip(loopback));
                return;
            }

            var id = Add(listener);
            var local = (IPEndPoint)listener.LocalEndPoint;
            await SendAsync(new HubMessageWriter(HubOpcode.StartTcpServerResponse, _clientId, request.MessageId, id)
                .UInt16((ushort)local.Port).Ip(local.Address));
            _ = AcceptAsync(id, listener);
        }

        private async Task AcceptAsync(ushort id, Socket listener)
        {
            try
            {
                while (true)
                {
                    var accepted = await listener.AcceptAsync(_end.Token);
                    var acceptedId = Add(accepted);
                    var local = (IPEndPoint)accepted.LocalEndPoint;
                    var remote = (IPEndPoint)accepted.RemoteEndPoint;
                    await SendAsync(new HubMessageWriter(HubOpcode.AcceptTcpConnectionIndication, _clientId, 0, id)
                        .UInt16(acceptedId).UInt16((ushort)local.Port).Ip(local.Address)
                        .UInt16((ushort)remote.Port).Ip(remote.Address));
                    _ = RelayTcpAsync(acceptedId, accepted);
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is OperationCanceledException)
            {
                await ClosedAtSiteAsync(id);
            }
        }

        /// <summary>
        /// Passes what the site's peer sends on to the client, until the peer closes.
        /// </summary>
        private async Task RelayTcpAsync(ushort id, Socket socket)
        {
            var buffer = new byte[8192];
            try
            {
                int count;
                while ((count = await socket.ReceiveAsync(buffer, _end.Token)) > 0)
                {
                    await SendAsync(new HubMessageWriter(HubOpcode.ReceiveTcpDataIndication, _clientId, 0, id)
                        .Data(buffer.AsSpan(0, count)));
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is OperationCanceledException)
            {
            }

            await ClosedAtSiteAsync(id);
        }

        private async Task StartUdpAsync(HubMessageReader request, ushort port, IPAddress address)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Loopback.GetAddressBytes());
                socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
            }
            catch (SocketException e)
            {
                _log.LogInformation("client #{Id}: UDP bind to port {Port} failed: {Message}", _clientId, port, e.Message);
                socket.Dispose();
                await SendAsync(new HubMessageWriter(HubOpcode.StartUdpServerResponse, _clientId, request.MessageId)
                    .UInt16(0).Ip(IPAddress.Loopback));
                return;
            }

            var id = Add(socket);
            var local = (IPEndPoint)socket.LocalEndPoint;
            await SendAsync(new HubMessageWriter(HubOpcode.StartUdpServerResponse, _clientId, request.MessageId, id)
                .UInt16((ushort)local.Port).Ip(local.Address));
            _ = RelayUdpAsync(id, socket);
        }

        private async Task SendUdpAsync(HubMessageReader request, IPEndPoint target, byte[] data)
        {
            var socket = Find(request.Socket);
            if (socket == null)
            {
                return;
            }

            // The site is this machine: only loopback, or multicast leaving through 127.0.0.1.
            if (IPAddress.IsLoopback(target.Address) || (target.Address.GetAddressBytes()[0] & 0xF0) == 0xE0)
            {
                try
                {
                    await socket.SendToAsync(data, target, _end.Token);
                }
                catch (SocketException e)
                {
                    _log.LogInformation("client #{Id}: UDP send to {Target} failed: {Message}", _clientId, target, e.Message);
                }
            }
            else
            {
                _log.LogInformation("client #{Id}: UDP to {Target} dropped, not at the site", _clientId, target);
            }

            await SendAsync(Reply(HubOpcode.SendUdpToResponse, request));
        }

        private async Task RelayUdpAsync(ushort id, Socket socket)
        {
            var buffer = new byte[65536];
            while (true)
            {
                try
                {
                    var received = await socket.ReceiveFromAsync(buffer, new IPEndPoint(IPAddress.Any, 0), _end.Token);
                    var from = (IPEndPoint)received.RemoteEndPoint;
                    await SendAsync(new HubMessageWriter(HubOpcode.ReceiveUdpDataIndication, _clientId, 0, id)
                        .UInt16((ushort)from.Port).Ip(from.Address).Data(buffer.AsSpan(0, received.ReceivedBytes)));
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset)
                {
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is OperationCanceledException)
                {
                    await ClosedAtSiteAsync(id);
                    return;
                }
            }
        }

        /// <summary>
        /// A socket ended at the site; the client hears of it unless it closed the socket itself.
        /// </summary>
        private async Task ClosedAtSiteAsync(ushort id)
        {
            var socket = Remove(id);
            if (socket != null)
            {
                Close(socket);
                await SendAsync(new HubMessageWriter(HubOpcode.CloseSocketIndication, _clientId, 0, id));
            }
        }

        /// <summary>
        /// Closes a relayed socket; a TCP connection is shut down first so that its peer sees an
        /// orderly end.
        /// </summary>
        private static void Close(Socket socket)
        {
            try
            {
                if (socket?.SocketType == SocketType.Stream && socket.Connected)
                {
                    socket.Shutdown(SocketShutdown.Both);
                }
            }
            catch (SocketException)
            {
            }

            socket?.Dispose();
        }

        private HubMessageWriter Reply(HubOpcode opcode, HubMessageReader request)
        {
            return new HubMessageWriter(opcode, _clientId, request.MessageId, request.Socket);
        }

        private ushort Add(Socket socket)
        {
            lock (_sockets)
            {
                do
                {
                    _lastSocket++;
                }
                while (_lastSocket == 0 || _sockets.ContainsKey(_lastSocket));

                _sockets[_lastSocket] = socket;
                return _lastSocket;
            }
        }

        private Socket Find(ushort id)
        {
            lock (_sockets)
            {
                return _sockets.GetValueOrDefault(id);
            }
        }

        private Socket Remove(ushort id)
        {
            lock (_sockets)
            {
                return _sockets.Remove(id, out var socket) ? socket : null;
            }
        }

        /// <summary>
        /// Returns the next whole message, or null when the client closed the WebSocket.
        /// </summary>
        private async Task<byte[]> ReceiveAsync()
        {
            var buffer = new byte[16384];
            using var message = new MemoryStream();
            while (true)
            {
                var result = await _webSocket.ReceiveAsync(buffer, _end.Token);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    if (_webSocket.State == WebSocketState.CloseReceived)
                    {
                        await _webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    }

                    return null;
                }

                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    return message.ToArray();
                }
            }
        }

        private async Task SendAsync(HubMessageWriter message)
        {
            await _sendLock.WaitAsync();
            try
            {
                if (_webSocket.State == WebSocketState.Open || _webSocket.State == WebSocketState.CloseReceived)
                {
                    await _webSocket.SendAsync(message.ToArray(), WebSocketMessageType.Binary, true, CancellationToken.None);
                }
            }
            catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException)
            {
            }
            finally
            {
                _sendLock.Release();
            }
        }
    }
}
