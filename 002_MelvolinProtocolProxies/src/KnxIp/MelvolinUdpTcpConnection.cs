/*
 * Wraps one outbound socket on the connector side, either a TCP connection or a UDP server, opened
 * synchronously in the constructor. Data received on that socket is passed to the single
 * OnDataHandler event, together with the sender endpoint and the local connector port. SendToAsync
 * routes outgoing bytes to whichever socket exists, and Dispose unhooks the receive handlers
 * before releasing the socket.
 */
using System;
using System.Linq;
using System.Net;
using Melvolin.ManagedClient;
using Melvolin.ManagedClient.Internal;

namespace Melvolin.ProtocolProxies.KnxIp
{
	internal class MelvolinUdpTcpConnection : IDisposable
	{
        static readonly IAnyLog Log = Melvolin.ManagedClient.Logging.GetLogger(typeof(MelvolinUdpTcpConnection));

        bool _isDisposed = false;
        TcpConnection _tcpConnection;
        UdpServer _udpServer;

		public MelvolinUdpTcpConnection(MelvolinClient melvolinClient, Protocol protocol, IPEndPoint remoteEndPoint, bool localKnxIpAckOnUdp)
		{
			// Rejects flag combinations as well as any other value, so exactly one of the two
			// branches below runs.
			if (protocol != Protocol.Tcp && protocol != Protocol.Udp) throw new InvalidOperationException("MelvolinUdpTcpConnection supports only UDP _OR_ TCP");
            if (protocol.HasFlag(Protocol.Tcp))
            {
				// open TCP connection to device in remote subnet
				_tcpConnection = new TcpConnection(melvolinClient);
				// Blocks on the async connect; a failed connect releases the connection and throws
				// instead of leaving a half-built object.
				if (_tcpConnection.ConnectAsync(remoteEndPoint.Address, (ushort)remoteEndPoint.Port).GetAsyncBoolResult().Result)
				{
					Log.DebugFormat("opened remote TCP socket on Connector endpoint {0}:{1} to {2}", _tcpConnection.LocalAddress, _tcpConnection.LocalPort, remoteEndPoint);
				}
				else
				{
					_tcpConnection.Dispose();
					throw new MelvolinProxyException(string.Format("could not open remote TCP connection to {0}", remoteEndPoint));
				}
				// The handler is attached only after a successful connect, so a failed constructor
				// leaves no subscription behind.
				_tcpConnection.DataReceived += TcpData;
			}
            if (protocol.HasFlag(Protocol.Udp))
			{
				// open UDP connection to device in remote subnet
				_udpServer = new UdpServer(melvolinClient);
				// Port 0 on any address lets the OS pick a free local port, which LocalPort
				// reports later.
				if (_udpServer.StartWithKnxIpOption(IPAddress.Any, 0, localKnxIpAckOnUdp).GetAsyncBoolResult().Result)
				{
					Log.DebugFormat("opened remote UDP socket on Connector endpoint {0}:{1} to {2}", _udpServer.LocalAddress, _udpServer.LocalPort, remoteEndPoint);
				}
				else
				{
					_udpServer.Dispose();
					throw new MelvolinProxyException(string.Format("could not open remote UDP connection to {0}", remoteEndPoint));
				}
				_udpServer.DataReceived += UdpData;
			}
		}

		/// <summary>
		/// Only one socket is ever created, so until Dispose a null UDP server means the connection
		/// is TCP.
		/// </summary>
		public bool IsUdp => _udpServer != null;

		public IPAddress LocalAddress => _udpServer != null ? _udpServer.LocalAddress : _tcpConnection.LocalAddress;
		public ushort LocalPort => _udpServer?.LocalPort ?? _tcpConnection.LocalPort;

		public void Dispose()
		{
            // The flag turns repeated Dispose calls into no-ops.
            if (_isDisposed) return;
            _isDisposed = true;
            if (_udpServer != null)
            {
	            Log.DebugFormat("closing remote UDP socket on Connector endpoint {0}:{1}", _udpServer.LocalAddress, _udpServer.LocalPort);
	            // Unsubscribing before disposing keeps late receive callbacks from reaching
	            // OnDataHandler.
	            _udpServer.DataReceived -= UdpData;
                _udpServer.Dispose();
                _udpServer = null;
            }

            if (_tcpConnection != null)
            {
	            Log.DebugFormat("closing remote TCP socket on Connector endpoint {0}:{1}", _tcpConnection.LocalAddress, _tcpConnection.LocalPort);
	            _tcpConnection.DataReceived -= TcpData;
				_tcpConnection.Dispose();
                _tcpConnection = null;
                
            }
        }

        public override string ToString()
        {
	        return $"MELVOLIN {(IsUdp ? "UDP" : "TCP")} socket on Connector port {LocalPort}";
        }

        private void TcpData(IGeneralTcpConnection connection, byte[] data)
        {
            // TCP callbacks carry no source endpoint, so the connected remote endpoint is reported
            // as the sender.
            Log.DebugFormat("receiving TCP bytes #{0} from {1}:{2}", data.Length, _tcpConnection.RemoteAddress, _tcpConnection.RemotePort);
            OnOnDataHandler(_tcpConnection.RemoteEndPoint, data);
        }

        void UdpData(UdpServer server, IPEndPoint sourceEndPoint, byte[] data)
        {
            Log.DebugFormat("receiving UDP bytes #{0} from {1}", data.Length, sourceEndPoint);
            OnOnDataHandler(sourceEndPoint, data);
        }

        /// <summary>
        /// melvolinConnectorLocalPort tells subscribers which connector socket received the bytes.
        /// </summary>
        public delegate void OnData(IPEndPoint sourceEndPoint, byte[] data, ushort melvolinConnectorLocalPort);
        public event OnData OnDataHandler;

        /// <summary>
        /// The port is 0 only when neither socket exists, as after Dispose.
        /// </summary>
        protected virtual void OnOnDataHandler(IPEndPoint sourceEndPoint, byte[] data)
        {
	        // The connector port of whichever socket exists, UDP or TCP.
	        OnDataHandler?.Invoke(sourceEndPoint, data, _udpServer?.LocalPort ?? _tcpConnection?.LocalPort ?? 0);
        }

        public void SendToAsync(IPEndPoint targetEndPoint, byte[] data)
        {
            // For TCP the target endpoint is ignored, because the bytes go over the already
            // connected stream to its remote peer.
            if (_tcpConnection == null)
            {
                Log.DebugFormat("sending UDP bytes #{0} to {1} ({2})", data.Length, targetEndPoint, _udpServer.LocalPort);
                _udpServer.SendToAsync(targetEndPoint, data);
            }
            else
            {
                Log.DebugFormat("sending TCP bytes #{0} to {1}:{2} ({3})", data.Length, _tcpConnection.RemoteAddress, _tcpConnection.RemotePort, _tcpConnection);
                _tcpConnection.SendAsync(data);
            }
        }
    }
}
