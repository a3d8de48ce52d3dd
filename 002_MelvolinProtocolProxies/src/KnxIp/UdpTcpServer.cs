using System;
using System.Net;
using System.Net.Sockets;
using Melvolin.ManagedClient;

namespace Melvolin.ProtocolProxies.KnxIp
{
	internal class UdpTcpServer : IDisposable
	{
		static readonly IAnyLog Log = Melvolin.ManagedClient.Logging.GetLogger(typeof(UdpTcpServer));
		static readonly byte[] ZeroByteArray = new byte[0];
		/// <summary>
		/// The counter is not synchronized, so concurrent construction may hand out equal ids; ids
		/// only appear in log text.
		/// </summary>
		static uint _idCounter = 0;
        private readonly uint _id;
		private readonly IPEndPoint _localEndPoint;
		private readonly Protocol _protocol;

		private bool _isClosed;
		private volatile TcpClient _tcpClient;

		private volatile NetworkStream _tcpStream;
		private volatile UdpClient _udpClient;

		public UdpTcpServer(IPEndPoint endpoint, Protocol protocol = Protocol.Udp)
		{
			_id = ++_idCounter;
			_isClosed = false;
			_localEndPoint = new IPEndPoint(endpoint.Address, endpoint.Port);
			if (protocol.HasFlag(Protocol.Udp))
			{
				_protocol = Protocol.Udp;
				_udpClient = new UdpClient(endpoint);
				// Some platforms bind a different port than requested, so the actual bound
				// endpoint is taken over.
				if (_localEndPoint.Port != ((IPEndPoint)_udpClient.Client.LocalEndPoint).Port) // Mono on Android
				{
					var actual = (IPEndPoint)_udpClient.Client.LocalEndPoint;
					_localEndPoint = new IPEndPoint(actual.Address, actual.Port);
				}
			}
			else
			{
				// A TCP instance can only be built around an accepted TcpClient through the other
				// constructor.
				throw new NotSupportedException("creating non-UDP server not allowed w/o TcpClient");
			}
		}

		public UdpTcpServer(TcpClient tcpClient)
		{
			_id = ++_idCounter;
			_tcpClient = tcpClient ?? throw new ArgumentNullException(nameof(tcpClient));
			_protocol = Protocol.Tcp;
			_isClosed = false;
			_localEndPoint = (IPEndPoint)tcpClient.Client.LocalEndPoint;
			_tcpStream = _tcpClient.GetStream();
			// Reads block for at most 10 seconds; a timeout surfaces as IOException and Receive
			// returns an empty array.
			_tcpClient.ReceiveTimeout = 10000;
			_tcpStream.ReadTimeout = 10000;
			// we need to store the remote endpoint - socket.RemoteAddress fails if remote disconnects
			TcpClientEndpoint = (IPEndPoint)_tcpClient.Client.RemoteEndPoint;
		}

		/// <summary>
		/// A copy is returned so callers cannot change the stored endpoint.
		/// </summary>
		public IPEndPoint LocalEndPoint =>new IPEndPoint(_localEndPoint.Address, _localEndPoint.Port);
		public bool IsUdpConnection => _protocol == Protocol.Udp;
		public IPEndPoint TcpClientEndpoint { get; }

		public void Dispose()
		{
			Close();
		}

		public override string ToString()
		{
			return $"#{_id}/{(IsUdpConnection ? "UDP" : "TCP")} on {_localEndPoint}";
		}

		public event Action<IPEndPoint, IPEndPoint> OnTcpClientClosed;

		public void ClientDisconnected()
		{
			CloseTcpClient();
		}

		private void CloseTcpClient()
		{
			// Guarded by _isClosed so the close event fires at most once.
			if (_isClosed) return;
			_isClosed = true;
			if (_tcpStream != null)
			{
				_tcpStream.Dispose();
				_tcpStream = null;
			}
			if (_tcpClient != null)
			{
				_tcpClient.Close();
				_tcpClient.Dispose();
				_tcpClient = null;
				// The close event reports both the local endpoint and the remote endpoint stored
				// at construction.
				if (!IsUdpConnection && OnTcpClientClosed != null)
				{
					OnTcpClientClosed.Invoke(_localEndPoint, TcpClientEndpoint);
				}
			}
		}

		public void SendUdp(byte[] data, int bytes, IPEndPoint endpoint)
		{
			if (IsUdpConnection)
			{
				Log.DebugFormat("sending {0} bytes local from {1} to {2}", bytes, LocalEndPoint.Port, endpoint);
				_udpClient.Send(data, bytes, endpoint);
			}
			else
			{
				Log.FatalFormat("calling Send with endpoint info for TCP connection on {0}", LocalEndPoint);
			}
		}

		public void SendTcp(byte[] data, int bytes)
		{
			if (IsUdpConnection)
			{
				Log.FatalFormat("calling Send without endpoint info for UDP connection on {0}", LocalEndPoint);
			}
			else
			{
				// The field is copied to a local because another thread may null it between the
				// check and the write.
				var stream = _tcpStream; // no lock => must not throw
				if (stream != null)
				{
					stream.Write(data, 0, bytes);
				}
				else
				{
					Log.ErrorFormat("failed to send TCP data as local connection to {0} already closed", LocalEndPoint);
				}
			}
		}

		public byte[] Receive(ref IPEndPoint sender, out Protocol protocol)
		{
			// The protocol is derived from whether a TcpClient is still present; after a TCP close
			// this reports UDP.
			protocol = _tcpClient == null ? Protocol.Udp : Protocol.Tcp;
			try
			{
                if (protocol.HasFlag(Protocol.Tcp))
                {
					var stream = _tcpStream;
					if (stream != null && !_tcpClient.Connected)
					{
						Log.ErrorFormat("disconnecting TCP client {0} as remote disconnected", _tcpClient.Client.LocalEndPoint);
						stream = null;
						ClientDisconnected();
					}
					if (stream == null)
					{
						// An empty array is the signal for no data or a closed connection; callers
						// must not treat it as a message.
						return ZeroByteArray;
					}
					Log.DebugFormat("call to Receive reading TCP {0} from remote endpoint {1}", LocalEndPoint, TcpClientEndpoint);
					protocol = Protocol.Tcp;
					var buffer = new byte[1000];
					try
					{
						sender = (IPEndPoint)_tcpClient.Client.RemoteEndPoint;
						var clientLocalEndPoint = _tcpClient.Client.LocalEndPoint;
						// At most 1000 bytes are read per call, so a larger TCP message arrives
						// split over several calls.
						var bytes = stream.Read(buffer, 0, buffer.Length);
						// A zero-byte read means the peer closed the stream.
						if (bytes > 0)
						{
							Array.Resize(ref buffer, bytes);
							return buffer;
						}
						else
						{
							Log.InfoFormat("TCP client {0} closed", clientLocalEndPoint);
							ClientDisconnected();
							return ZeroByteArray;
						}
					}
					catch (System.IO.IOException) {/* see below in udpClient receive => connection closed*/}
                }
                else
                {
					var udpClient = _udpClient;
					if (udpClient != null)
					{
						Log.DebugFormat("call to Receive reading via UDP local {0}", LocalEndPoint);
						try
						{
							return udpClient.Receive(ref sender);
						}
						catch (System.IO.IOException)
						{
							// this is called when open UDP connections are aborted
							// thus e.g. we got "10054 - WSAECONNRESET - Connection reset by peer." on Windows
							// under mono on Android we get IOException: Connection Refused
							/* For UDP's MSG_CONNRESET (XP, 2K3, 2003 SP1) and MSG_UDP_NETRESET (Vista, 2K8): 
							 * Connection reset by peer. It means you uses UDP, and you called sendto(). Then the 
							 * previous destination had an ICMP port unreachable error. */
						}
					}
					else if (_isClosed)
					{
						// this is the result of a connection already closed
					}
					else
                    {
						Log.FatalFormat("unexpected receive call");
					}
                }
			}
			catch (SocketException e)
			{
				switch (e.SocketErrorCode)
				{
					case SocketError.Interrupted:
						// end of test - ignore
						break;
					// A reset comes after an ICMP port unreachable on UDP and is treated like an
					// empty read.
					case SocketError.ConnectionReset:
						break;
					default:
						throw;
				}
			}
			catch (NullReferenceException)
			{
				// if the client was null we return, no big deal
			}
			catch (ObjectDisposedException)
			{
				// if the client is disposed we ignore it as well
			}
			return ZeroByteArray;
		}

		public void Close()
		{
			Log.InfoFormat("{0} - closing", this);
			if (_udpClient != null)
			{
				_udpClient.Close();
				_udpClient.Dispose();
				_udpClient = null;
			}

			if (_tcpClient != null)
			{
				ClientDisconnected();
			}
			// Set after ClientDisconnected, which itself checks this flag, so the TCP close runs
			// before it.
			_isClosed = true;
		}

	}

}
