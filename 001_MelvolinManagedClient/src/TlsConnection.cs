using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Melvolin.ManagedClient.Internal;

namespace Melvolin.ManagedClient
{
    /// <summary>
    /// TLS Stream aspect to application higher level
    /// </summary>
    public sealed class TlsConnection : IGeneralTcpConnection, IDisposable
    {
        private static readonly IAnyLog Log = Logging.GetLogger(typeof(TlsConnection));

        private readonly MelvolinClient _client;
        private SslStream _sslStream;
        private TcpConnection _tcpConnection;
        private readonly bool _checkCertificate;
        private Thread _readThread;

        /// <summary>
        /// constructor for serverside TLS
        /// </summary>
        /// <param name="tcpConnection">open TCP connection</param>
        /// <param name="serverCertificate">the server certificate</param>
        public TlsConnection(TcpConnection tcpConnection, X509Certificate2 serverCertificate)
        {
            if (serverCertificate == null)
            {
                throw new ArgumentNullException(nameof(serverCertificate));
            }

            _tcpConnection = tcpConnection ?? throw new ArgumentNullException(nameof(tcpConnection));
            _client = tcpConnection.MelvolinClient;
            // The SslStream reads and writes through a TcpStream over the same connection.
            // leaveInnerStreamOpen is false, so disposing the SslStream also disposes the
            // TcpStream.
            _sslStream = new SslStream(new TcpStream(_tcpConnection), false);
            // The handshake runs on the thread pool, so the constructor returns before the TLS
            // session is established.
            Task.Run(() =>
            {
                try
                {
                    // SslProtocols.None leaves the protocol version to the operating system. No
                    // client certificate is requested and revocation is not checked.
                    _sslStream.AuthenticateAsServer(
                        serverCertificate,
                        false,
                        SslProtocols.None,
                        false);
                }
                catch (Exception e)
                {
                    // no read thread is started, so the close is signalled here
                    Log.InfoFormat("{0} - TLS server handshake failed: {1}", this, e);
                    // Subscribers see the same empty-array close signal they would get from the
                    // read thread.
                    DataReceived?.Invoke(this, Array.Empty<byte>());
                    return;
                }

                // Started only after a successful handshake, because the thread reads decrypted
                // data from _sslStream.
                _readThread = new Thread(ReadThread) { Name = "ReadThread " + ToString() };
                _readThread.Start();
            });
            Log.InfoFormat("{0} - TLS server connection from {1} initiated", this, _tcpConnection.RemoteEndPoint);
        }


        /// <summary>
        /// constructor for client side TLS
        /// needs a call to <see cref="ConnectAsync"/> separately
        /// </summary>
        /// <param name="client">the client doing the communication</param>
        /// <param name="checkCertificate">flag indicating whether certificates are checked</param>
        public TlsConnection(MelvolinClient client, bool checkCertificate = true)
        {
            _client = client;
            _checkCertificate = checkCertificate;
        }

        /// <summary>
        /// multi-lang description
        /// </summary>
        public override string ToString()
        {
            // Null-conditional because the client-side constructor leaves _tcpConnection null
            // until ConnectAsync runs.
            return string.Format("Tls socket #{0}, port #{1}", _tcpConnection?.Socket, _tcpConnection?.LocalPort);
        }

        /// <summary>
        /// which is the remote peer address (ip)
        /// </summary>
        public IPAddress RemoteAddress => _tcpConnection?.RemoteAddress;

        /// <summary>
        /// to which remote port was connected
        /// </summary>
        public ushort RemotePort => _tcpConnection?.RemotePort ?? 0;

        /// <summary>
        /// remote peer (ip endpoint)
        /// </summary>
        public IPEndPoint RemoteEndPoint => new IPEndPoint(RemoteAddress, RemotePort);

        /// <summary>
        /// from which address (ip) are we connecting (local)
        /// </summary>
        public IPAddress LocalAddress => _tcpConnection?.LocalAddress;

        /// <summary>
        /// from which local port are we connecting
        /// </summary>
        public ushort LocalPort => _tcpConnection?.LocalPort ?? 0;

        /// <summary>
        /// flag indicating whether send requests are confirmed with a response
        /// throws InvalidOperationException if TCP connection was not established yet
        /// </summary>
        public bool IsSendConfirmed
        {
            get => _tcpConnection.IsSendConfirmed;
            set
            {
                if (_tcpConnection == null)
                {
                    throw new InvalidOperationException(
                        "cannot set IsSendConfirmed for not-opened connection");
                }

                _tcpConnection.IsSendConfirmed = value;
            }
        }

        /// <summary>
        /// implementation detail of TCP/KNXnet/IP
        /// </summary>
        public bool SupportsUnconfirmedSend => _tcpConnection?.SupportsUnconfirmedSend ?? false;

        /// <summary>
        /// implementation detail of TCP/KNXnet/IP
        /// </summary>
        public int MaxChunkPacketSize
        {
            get => _tcpConnection?.MaxChunkPacketSize ?? 0;
            set
            {
                if (_tcpConnection == null)
                {
                    throw new InvalidOperationException(
                        "cannot set MaxChunkPacketSize for not-opened connection");
                }

                _tcpConnection.MaxChunkPacketSize = value;
            }
        }

        /// <summary>
        /// implementation detail of TCP/KNXnet/IP
        /// </summary>
        public int SendWindowSize
        {
            get => _tcpConnection?.SendWindowSize ?? 0;
            set
            {
                if (_tcpConnection == null)
                {
                    throw new InvalidOperationException(
                        "cannot set SendWindowSize for not-opened connection");
                }

                _tcpConnection.SendWindowSize = value;
            }
        }

        /// <summary>
        /// flush data out on the line (push operation)
        /// </summary>
        /// <returns>nothing</returns>
        public async Task FlushAsync(CancellationToken cancellationToken)
        {
            await _tcpConnection.FlushAsync(cancellationToken);
        }

        /// <summary>
        /// establish a TCP connection to a target host
        /// </summary>
        /// <param name="host">the host name</param>
        /// <param name="port">the port to open the TCP connection</param>
        /// <returns>nothing</returns>
        public async Task ConnectAsync(string host, ushort port)
        {
            // Each instance connects at most once. _tcpConnection is never reset here, so a second
            // call throws even after CloseAsync or Dispose.
            if (_tcpConnection != null)
            {
                throw new InvalidOperationException("can not connect while not disconnected");
            }

            var ipAddress = await _client.GetIpv4OrIpV6(host);
            _tcpConnection = new TcpConnection(_client);
            // The TcpStream subscribes to DataReceived before the connect, so no bytes arriving
            // during the handshake are missed.
            var tcpStream = new TcpStream(_tcpConnection);

            await _tcpConnection.ConnectAsync(ipAddress, port);

            if (_checkCertificate)
            {
                _sslStream = new SslStream(tcpStream, false);
            }
            else
            {
                _sslStream = new SslStream(tcpStream, false, UserCertificateValidationCallback);
            }

            // host is the TLS target name, so when certificates are checked it must match the
            // server certificate's name.
            await _sslStream.AuthenticateAsClientAsync(host);
            // The read thread starts only after authentication, as in the server constructor.
            _readThread = new Thread(ReadThread) { Name = "ReadThread " + ToString() };
            _readThread.Start();

            Log.InfoFormat("{0} - TLS connection to {1} established", this, _tcpConnection.RemoteEndPoint);
        }

        private bool UserCertificateValidationCallback(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslpolicyerrors)
        {
            return true;
        }

        private void ReadThread()
        {
            try
            {
                // readBuffer is reused on every read. Each DataReceived therefore gets a fresh
                // copy of at most 5000 bytes.
                var readBuffer = new byte[5000];
                
                while (true)
                {
                    if (_sslStream == null)
                        break;

                    var count = _sslStream.Read(readBuffer, 0, readBuffer.Length);
                    Log.DebugFormat("{0} - read {1} bytes", this, count);

                    // SslStream.Read returns 0 once the peer has closed the stream.
                    if (count == 0)
                    {
                        break;
                    }

                    var dataCopy = new byte[count];
                    Array.Copy(readBuffer, 0, dataCopy, 0, dataCopy.Length);
                    DataReceived?.Invoke(this, dataCopy);
                }
            }
            catch (IOException)
            {
                Log.DebugFormat("{0} - closing read thread with expected IOException", this);
            }
            catch (ObjectDisposedException)
            {
                Log.DebugFormat("{0} - closing read thread with expected ObjectDisposedException", this);
            }
            catch (Exception x)
            {
                Log.InfoFormat("{0} - closing read thread with exception {1}", this, x);
            }
            finally
            {
                // Every exit path ends with one empty array. Subscribers such as TcpStream treat
                // it as the close signal.
                DataReceived?.Invoke(this, Array.Empty<byte>());
            }
        }

        /// <summary>
        /// send a bunch of data out via this connection (this is the synchronious API version)
        /// waits for a send response (or until the configure timeout duration elapsed)
        /// </summary>
        /// <param name="data">the data to send</param>
        /// <returns>a Task to await</returns>
        public async Task SendAsync(byte[] data)
        {
            // Checks the client as a whole, not this connection. Before a handshake has completed,
            // _sslStream may be null or unauthenticated.
            _client.CheckConnected();
            await _sslStream.WriteAsync(data, 0, data.Length);
            Log.DebugFormat("{0} - sent {1} bytes", this, data.Length);
        }

        /// <summary>
        /// state of connection
        /// </summary>
        public ConnectionState State => _tcpConnection?.State ?? ConnectionState.Disconnected;

        /// <summary>
        /// shutdown both way shutdown for connection
        /// </summary>
        public async Task CloseAsync()
        {
            // Nothing has been opened before ConnectAsync on the client side, so there is nothing
            // to close.
            if (_sslStream == null)
            {
                return;
            }

            try 
            {
                // The TLS shutdown is sent before the TCP connection is closed, so the peer sees
                // the TLS close first. An AuthenticationException from these steps is ignored
                // without logging; other exceptions are only logged.
                await _sslStream.ShutdownAsync();
                await _sslStream.FlushAsync(_client.CancellationToken);
                await _tcpConnection.CloseAsync();
            }
            catch (AuthenticationException)
            {
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Exception during SSL stream flush/shutdown: {0}", e);
            }
        }

        /// <summary>
        /// the connection was closed
        /// </summary>
        public void Dispose()
        {
            // Only logged; pending sends are not awaited before disposal.
            if (_tcpConnection?.OpenSendRequests > 0L)
            {
                Log.WarnFormat(
                    "{0} - dispose with {1} open send requests pending",
                    this,
                    _tcpConnection.OpenSendRequests);
            }

            // The SslStream is disposed before the TcpConnection. Its inner TcpStream disposes
            // that connection too.
            _sslStream?.Dispose();
            _tcpConnection?.Dispose();

            // Waits at most 2 seconds. If the read thread has not ended by then, it is logged and
            // left running.
            if (_readThread != null && !_readThread.Join(TimeSpan.FromSeconds(2)))
            {
                Log.FatalFormat(
                    "{0} - failed to gracefully close read thread {1}",
                    this,
                    _readThread.ManagedThreadId);
            }
        }

        public event Action<IGeneralTcpConnection, byte[]> DataReceived;
    }
}
