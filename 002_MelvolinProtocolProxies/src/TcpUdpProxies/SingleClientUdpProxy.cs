/*
 * Relays UDP datagrams between one local client and a configured remote host. Start binds a local
 * UdpClient and starts a receive loop. For each local datagram, the loop records its sender in
 * _clientEndPoint, creates the remote-side UdpServer on first use and sends the datagram to
 * RemoteEndpoint. Datagrams arriving on the remote socket are sent back by the DataReceived
 * handler to the last recorded sender. Dispose sets the stop event and closes both sockets, which
 * ends the blocking receive.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Melvolin.ManagedClient;
using Melvolin.ManagedClient.Internal;

namespace Melvolin.ProtocolProxies.TcpUdpProxies
{
    internal class SingleClientUdpProxy : IDisposable
    {
        private static readonly IAnyLog Log = Logging.GetLogger(typeof (SingleClientUdpProxy));
        private readonly ProxiesConfiguration.ProxyConfiguration _configuration;
        private readonly string _shortName;
        /// <summary>
        /// Signalled by Dispose; the receive loop checks it before each datagram.
        /// </summary>
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        /// <summary>
        /// Sender of the most recent local datagram, written by Receive. Replies from the remote
        /// side go here, so when several local senders use the port, only the latest gets answers.
        /// </summary>
        private IPEndPoint _clientEndPoint;
        private Thread _communicationThread;
        private IPEndPoint _localEndPoint;
        private UdpClient _localSocket;
        private IPEndPoint _remoteEndPoint;
        private UdpServer _remoteSocket;
        private MelvolinClient _melvolinClient;

        public SingleClientUdpProxy(ProxiesConfiguration.ProxyConfiguration configuration, string shortName)
        {
            _configuration = configuration;
            _configuration.ConnectionErrorInfo = string.Empty;
            _shortName = shortName;
            Log.InfoFormat("starting UDP proxy '{0}' for {1}", _shortName, _configuration);
        }

        public ushort LocalPort
        {
            // A configured port of 0 lets the OS choose one at bind time, and the bound port is
            // then read from the socket, so this is meaningful only after Start.
            get { return (ushort) (_configuration.LocalPort != 0 ? _configuration.LocalPort : LocalEndpoint.Port); }
        }

        public IPEndPoint LocalEndpoint
        {
            get
            {
                if (_localEndPoint == null)
                {
                    // Cached after the first read. It needs _localSocket, so it must be read only
                    // after Start has created it.
                    _localEndPoint = (IPEndPoint) _localSocket.Client?.LocalEndPoint;
                }
                return _localEndPoint;
            }
        }

        public IPEndPoint RemoteEndpoint
        {
            get
            {
                // A literal IP is used as is. Otherwise the name is resolved through the Melvolin
                // client, blocking on the task, and the first address is taken. The result is
                // cached, so a later address change is not picked up.
                if (_remoteEndPoint == null)
                {
                    IPAddress host;
                    if(!IPAddress.TryParse(_configuration.RemoteIpOrDns, out host))
                    {
                        host = _melvolinClient.GetHostByNameAsync(_configuration.RemoteIpOrDns).Result.First();
                    }

                    _remoteEndPoint = new IPEndPoint(host,
                        _configuration.RemotePort);
                }

                return _remoteEndPoint;
            }
        }

        public uint RemotePort
        {
            get { return _configuration.RemotePort; }
        }

        public void Dispose()
        {
            // The stop event is set first and the sockets are disposed next. This makes a blocked
            // Receive throw an ObjectDisposedException or SocketException, which the loop treats
            // as its end.
            _stop.Set();
            _localSocket?.Dispose();
            _remoteSocket?.Dispose();
            if (_communicationThread != null)
            {
                // Waits up to three seconds for the communication thread before aborting it.
                if (!_communicationThread.Join(3000))
                {
                    Log.FatalFormat("failed to stop UDP handler {0}, terminating now", LocalEndpoint);
                    _communicationThread.Abort();
                    _communicationThread = null;
                }
            }

            Log.InfoFormat("Closed {2} UDP proxy for {0}:{1}.", _configuration.RemoteIpOrDns,
                           _configuration.RemotePort, _shortName);
        }

        public override string ToString()
        {
            return "single UDP proxy '" + _shortName + "'";
        }

        public void Start(MelvolinClient client, IPAddress localIpAddress)
        {
            try
            {
                // Only the remote port is checked. A local port of 0 is accepted and binds to an
                // OS-chosen port, which LocalPort then reports.
                if (_configuration.RemotePort == 0)
                {
                    throw new
                        MelvolinProxyException(
                        string.Format(
                            "Cannot start {3} proxy for remote IP/DNS {0} as local or remote port is 0 (local={1}, remote={2})",
                            _configuration.RemoteIpOrDns, _configuration.LocalPort, _configuration.RemotePort,
                            _shortName));
                }

                _melvolinClient = client;
                // Binding happens here, so a port already in use makes Start fail. The message is
                // stored in ConnectionErrorInfo and the exception is rethrown.
                _localSocket =
                    new UdpClient(new IPEndPoint(localIpAddress, _configuration.LocalPort));
                _communicationThread = new Thread(CommunicationThread)
                {
                    Name = string.Format("TCP proxy com thread for {0}", LocalEndpoint)
                };
                _communicationThread.Start();
                Log.InfoFormat("Opened {3} proxy for {0}:{1} from local endpoint {2}.",
                               _configuration.RemoteIpOrDns, _configuration.RemotePort, _localSocket.Client.LocalEndPoint, _shortName);
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("exception during {2} UDP proxy start for local port {1}: {0}", ex.Message,
                                _configuration.LocalPort, _shortName);
                _configuration.ConnectionErrorInfo = ex.Message;
                throw;
            }
        }

        /// <summary>
        /// Runs as a thread entry but is async void: after the first await the rest continues on a
        /// pool thread, so no exception may leave it; one that is not a socket or disposal error
        /// (e.g. the remote name resolving to nothing) is logged and only that datagram dropped.
        /// </summary>
        private async void CommunicationThread()
        {
            while (!_stop.WaitOne(0))
            {
                try
                {
                    // Blocks until a datagram arrives; the ref argument overwrites _clientEndPoint
                    // with this datagram's sender.
                    var buffer =
                        _localSocket.Receive(ref _clientEndPoint);
                    // An empty datagram ends the loop, so nothing more is relayed from the local
                    // side after it.
                    if (buffer.Length == 0)
                    {
                        Log.DebugFormat("local client closed connection {0}", LocalEndpoint);
                        break;
                    }

                    // The remote socket is created only on the first datagram, so by the time
                    // remote replies can arrive, _clientEndPoint already holds a sender.
                    await EnsureRemoteSocketInitialized();

                    if (Log.IsDebugEnabled)
                    {
                        Log.DebugFormat("rec local data {2} bytes for {0}: {1}", RemoteEndpoint,
                                        buffer.ByteArrayToString(32),
                                        buffer.Length);
                    }

                    await _remoteSocket.SendToAsync(RemoteEndpoint, buffer);
                }
                catch (SocketException ex)
                {
                    // A timed-out receive simply retries without changing any state.
                    if (ex.SocketErrorCode == SocketError.TimedOut)
                    {
                        continue;
                    }

                    // Interrupted and ConnectionReset end the loop quietly; every other socket
                    // error is logged as fatal and also ends it.
                    if (ex.SocketErrorCode == SocketError.Interrupted ||
                        ex.SocketErrorCode == SocketError.ConnectionReset)
                    {
                        Log.DebugFormat(
                            "closing down local TCP proxy socket because local read failed: {0}", LocalEndpoint);
                        break;
                    }

                    Log.FatalFormat("fatal ex in CommunicationThread: {0}",
                                    ex.Message);
                    break;
                }
                catch (ObjectDisposedException)
                {
                    Log.DebugFormat(
                        "closing down local TCP proxy socket because the stream has been disposed of: {0}", LocalEndpoint);
                    break;
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("failed to forward datagram to {0}:{1}: {2}", _configuration.RemoteIpOrDns,
                                    _configuration.RemotePort, ex.Message);
                }
            }
        }

        /// <summary>
        /// Only the receive loop calls this, one datagram at a time, so the remote socket is
        /// created once per proxy.
        /// </summary>
        private async Task EnsureRemoteSocketInitialized()
        {
            if (_remoteSocket != null)
            {
                return;
            }

            _remoteSocket = new UdpServer(_melvolinClient);
            _remoteSocket.DataReceived += RemoteSocketOnDataReceived;
            // Binds to any local address on an OS-chosen port. Replies from the remote host come
            // back to this port and raise RemoteSocketOnDataReceived.
            await _remoteSocket.Start(IPAddress.Any, 0);
        }

        private void RemoteSocketOnDataReceived(UdpServer sender, IPEndPoint remoteEndpoint, byte[] data)
        {
            // Empty data is taken as the remote side closing and is not forwarded.
            if (data.Length == 0)
            {
                Log.InfoFormat("remote UDP socket closed ");
                return;
            }

            if (Log.IsDebugEnabled)
            {
                Log.DebugFormat("rec remote data {2} bytes for {0} from {3}: {1}", LocalEndpoint, data.ByteArrayToString(32), data.Length, remoteEndpoint);
            }

            // Sent synchronously to the most recent local sender. The remoteEndpoint argument is
            // only logged, so replies from any remote address are forwarded.
            _localSocket.Send(data, data.Length, _clientEndPoint);
        }
    }
}
