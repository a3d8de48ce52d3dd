/*
 * Secure WebSocket client: it resolves the host, connects over TCP, wraps the socket in TLS
 * checked by MelvolinServerCertificateValidator, sends the upgrade handshake and then starts a
 * dedicated thread that reads frames and raises events for binary data, pings, pongs and closes.
 * Outgoing frames pass through one semaphore, so whole frames from callers and from the keep-alive
 * timer never interleave. IsOpen is the shared state: OpenAsync sets it before the read thread
 * starts, and OnConnectionClose clears it, which ends the read loop. The keep-alive timer is
 * one-shot: each elapse sends a ping and each pong re-arms it. CloseAsync sends a close frame and
 * waits up to five seconds for the server's close before tearing the socket down.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Melvolin.ManagedClient;
using Melvolin.ManagedClient.WebSocket.Common;
using Melvolin.ManagedClient.WebSocket.Events;
using Melvolin.ManagedClient.WebSocket.Exceptions;

namespace Melvolin.ManagedClient.WebSocket
{
    internal class WebSocketClient : IDisposable
    {
        /// <summary>
        /// Guards every access to _keepAliveTimer, which is touched from callers, the timer's own
        /// elapsed thread and the read thread's pong handler.
        /// </summary>
        private readonly object _lock = new object();
        public override string ToString( )
        {
            return string.Format( "MelvolinWssClient:{0}", LocalClientEndpoint );
        }

        public WebSocketClient( CancellationToken cancellationToken, X509Certificate2 serverRootCaPublicCert)
        {
            // Nagle's algorithm is disabled on the TCP client so small frames such as pings and
            // pongs go out at once rather than being held back to batch with later data.
            _noDelay = true;
            _connectionCloseWait = new ManualResetEvent( false );
            // The client listens to its own Pong event so that every pong received restarts the
            // one-shot keep-alive timer.
            Pong += OnPong;
            _cancellationToken = cancellationToken;
            _serverRootCaPublicCert = serverRootCaPublicCert;
            _logger = Logging.GetLogger( GetType( ) );
        }

        /// <summary>
        /// When set, OpenAsync asks this function for the address of a host name first and only
        /// falls back to DNS if it returns null.
        /// </summary>
        internal void SetDnsHook(Func<string, IPAddress> dnsHook)
        {
            _dnsHook = dnsHook;
        }
        
        /// <summary>
        /// A ManualResetEvent rather than a plain bool, so the open state read by the read thread,
        /// the timer and callers is set and seen consistently across threads.
        /// </summary>
        private readonly ManualResetEvent _isOpen = new ManualResetEvent( false );
        public bool IsOpen
        {
            // WaitOne with zero timeout only tests the signalled state and never blocks.
            get { return _isOpen.WaitOne( 0 ); }
            set
            {
                if ( value )
                {
                    _isOpen.Set( );
                }
                else
                {
                    _isOpen.Reset( );
                }
            }
        }

        public event EventHandler            ConnectionOpened;
        public event EventHandler<ConnectionCloseEventArgs> ConnectionClose;
        public event EventHandler<PingPongEventArgs> Ping;
        public event EventHandler<PingPongEventArgs> Pong;
        public event EventHandler<BinaryFrameEventArgs> BinaryFrame;
        public event EventHandler<BinaryMultiFrameEventArgs> BinaryMultiFrame;

        /// <summary>
        /// Null until OpenAsync connects; ToString prints it, so log lines written before
        /// connecting show an empty endpoint.
        /// </summary>
        public IPEndPoint  LocalClientEndpoint { get; protected set; //as set by TCP/IP client on connection
        }
        protected async Task OpenAsync( Stream stream, Socket socket )
        {
            // The raw socket is handed to the frame reader alongside the stream on every read.
            _socket = socket;
            _stream              = stream;
            _writer              = new WebSocketFrameWriter( stream, _cancellationToken );
            // The handshake runs on the stream before the read thread exists, so the HTTP response
            // is never mistaken for a frame.
            await PerformHandshake( stream ).ConfigureAwait( false );
            // Must be set before the thread starts: MainReadLoop loops only while IsOpen, so
            // starting it first would make it exit at once.
            IsOpen = true;
            _readThread = new Thread( MainReadLoop )
            {
                Name = $"WebSocket Read Thread {LocalClientEndpoint}"
            };
            _readThread.Start( );
        }
        
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim( 1, 1 );

        /// <summary>
        /// Frames are dropped silently while the connection is not open. The semaphore admits one
        /// writer at a time; if the token is cancelled while waiting, WaitAsync throws and nothing
        /// is written.
        /// </summary>
        internal async Task SendAsync( WebSocketOpCode opCode, byte[] toSend, bool isLastFrame)
        {
            if ( IsOpen )
            {
                //ensure that single packets can be sent as a block - do not send fragments inadvertently
                await _sendLock.WaitAsync( _cancellationToken ).ConfigureAwait( false );
                try
                {
                    await _writer.WriteAsync( opCode, toSend, isLastFrame ).ConfigureAwait( false );
                }
                finally
                {
                    // Released in finally so a failed write cannot leave every later sender
                    // blocked.
                    _sendLock.Release( );
                }
            }
        }

        protected async Task SendAsync( WebSocketOpCode opCode, byte[] toSend )
        {
            // Convenience overload that always sends a single, final frame.
            await SendAsync( opCode, toSend, true ).ConfigureAwait( false );
        }

        internal async Task SendAsync( byte[] toSend )
        {
            await SendAsync( WebSocketOpCode.BinaryFrame, toSend, true ).ConfigureAwait( false );
        }

        /// <summary>
        /// Handle subsequent state changes triggered by the initial connection being opened
        /// </summary>
        protected virtual void OnConnectionOpened()
        {
            //forward the event
            ConnectionOpened?.Invoke(this, new EventArgs() );
        }

        /// <summary>
        /// Sent by the keep-alive timer; the server's pong re-arms that timer through OnPong.
        /// </summary>
        protected async Task SendPing()
        {
            //no payload
            await SendAsync( WebSocketOpCode.Ping, Array.Empty<byte>() ).ConfigureAwait( false );
        }
        
        protected async Task OnPing( byte[] payload )
        {
            //https://tools.ietf.org/html/rfc6455#section-5.5.2:
            //	A Pong frame sent in response to a Ping frame must have identical "Application data" as found in the message body of the Ping frame being replied to.
            await SendAsync( WebSocketOpCode.Pong, payload ).ConfigureAwait( false );
            // The pong is written before the Ping event is raised, so subscribers run after the
            // reply has gone out.
            Ping?.Invoke( this, new PingPongEventArgs( payload ) );
        }

        /// <summary>
        /// Raises Pong, whose own subscriber, the OnPong handler, restarts the keep-alive timer.
        /// </summary>
        protected void OnPong( byte[] payload )
        {
            Pong?.Invoke( this, new PingPongEventArgs( payload ) );
        }

        protected virtual void OnBinaryFrame( byte[] payload )
        {
            BinaryFrame?.Invoke( this, new BinaryFrameEventArgs( payload ) );
        }

        /// <summary>
        /// Raised for the first fragment of a fragmented binary message and for each continuation
        /// of it; IsLastFrame is true only on the final one.
        /// </summary>
        private void OnBinaryMultiFrame( byte[] payload, bool isLastFrame )
        {
            BinaryMultiFrame?.Invoke( this, new BinaryMultiFrameEventArgs( payload, isLastFrame ) );
        }

        /// <summary>
        /// Logs the close (debug when there is no reason, info otherwise), notifies subscribers,
        /// then clears IsOpen. Clearing it last means handlers still see the connection as open,
        /// and the read loop stops at its next check.
        /// </summary>
        private async Task OnConnectionClose( ConnectionCloseEventArgs args )
        {
            if ( args.Reason is null ) //must be a graceful close (i.e. ToString will basically return .Code)
            {
                _logger.DebugFormat( "{0} - Received web socket close message: {1}", this, args.Code );
            }
            else
            {
                _logger.InfoFormat( "{2} - Received web socket close message: Code '{0}' Reason '{1}'", args.Code, args.Reason, this );
            }

            if ( ConnectionClose != null )
            {
                ConnectionClose?.Invoke( this, args );
            }    

            IsOpen = false;
            await Task.CompletedTask.ConfigureAwait( false );
        }

        /// <summary>
        /// Appends the fixed GUID the WebSocket protocol defines to the client key, hashes with
        /// SHA-1 and Base64-encodes it; the 20-byte hash always gives a 28-character string to
        /// compare with the server's Sec-WebSocket-Accept.
        /// </summary>
        protected string ComputeSocketAcceptString( string secWebSocketKey )
        {
            string concatenated = secWebSocketKey + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
            byte[] concatenatedAsBytes = Encoding.UTF8.GetBytes( concatenated );
            byte[] sha1Hash = SHA1.Create( ).ComputeHash( concatenatedAsBytes );
            return Convert.ToBase64String( sha1Hash );
        }

        /// <summary>
        /// The payload starts with a close code of LengthOfUShort bytes, optionally followed by a
        /// UTF-8 reason. For example, with a two-byte code a five-byte payload yields the code plus
        /// a three-character reason, a payload of exactly two bytes yields a null reason, and a
        /// shorter or empty payload falls through to Normal with no reason.
        /// </summary>
        protected async Task<ConnectionCloseEventArgs> GetConnectionCloseEventArgsFromPayload( byte[] payload )
        {
            //https://tools.ietf.org/html/rfc6455#section-7.4
            //this is a 2 byte value:
            if ( payload.Length >= Constants.LengthOfUShort )
            {
                // The code bytes are read back through a MemoryStream so the shared
                // BinaryReaderWriter helper decodes them.
                using ( var stream = new MemoryStream( payload ) )
                {
                    ushort closeCode = await BinaryReaderWriter.ReadUShortExactlyAsync( stream, false, _cancellationToken )
                                                               .ConfigureAwait( false );
                 
                    try
                    {
                        var closeCodeEnum = (WebSocketCloseCode)closeCode;
                        if ( payload.Length > Constants.LengthOfUShort)
                        {
                            // The reason is everything after the code, decoded as UTF-8.
                            string reason = Encoding.UTF8.GetString( payload, Constants.LengthOfUShort, payload.Length - Constants.LengthOfUShort );
                            return new ConnectionCloseEventArgs( closeCodeEnum, reason );
                        }
                        return new ConnectionCloseEventArgs( closeCodeEnum, null );
                    }
                    catch ( InvalidCastException )
                    {
                        _logger.WarnFormat( "{1} - Close code {0} not recognized", closeCode, this );
                        return new ConnectionCloseEventArgs( WebSocketCloseCode.Normal, null );
                    }
                }
            }
           
            //see https://tools.ietf.org/html/rfc6455#section-5.5.1:
            //    "A Close frame with no payload is permitted."
            return new ConnectionCloseEventArgs( WebSocketCloseCode.Normal, null );
        }

        private readonly CancellationToken _cancellationToken;
        private readonly IAnyLog           _logger;

        /// <summary>
        /// Runs on the dedicated read thread for the life of the connection. It raises
        /// ConnectionOpened, then reads frames until IsOpen goes false, a close frame arrives, the
        /// stream ends or an exception escapes; the finally block guarantees one close notification
        /// if none was raised yet.
        /// </summary>
        private async void MainReadLoop()
        {
            try
            {
                _logger.DebugFormat( "{0}: WebSocket read thread started with managed thread id #{1}, EP {2}", this, _readThread.ManagedThreadId, LocalClientEndpoint );
                // Copied to a local once, so later reassignment of _stream does not change which
                // stream this loop reads.
                Stream stream = _stream;
                OnConnectionOpened( );
                var reader = new WebSocketFrameReader( _cancellationToken );
                while ( IsOpen )
                {
                    WebSocketFrame frame;
                    try
                    {
                        frame = await reader.ReadAsync( stream, _socket ).ConfigureAwait( false ); 
                        // A null frame means the reader reached the end of the stream; if no close
                        // handshake happened first, the drop is reported as an abnormal closure.
                        if ( frame == null )
                        {
                            if ( IsOpen )
                            {
                                _logger.InfoFormat( "{0}: WebSocket read thread - abnormal close", this );
                                await OnConnectionClose(
                                    new ConnectionCloseEventArgs( WebSocketCloseCode.ReserverdAbnormalClosure,
                                                                  "unexpectedly closed by server" ) ).ConfigureAwait( false );
                            }
                            _logger.InfoFormat( "{0}: WebSocket read thread - frame null", this );
                            break;
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // Reached when the stream or socket is disposed under a pending read, for
                        // instance by the forced shutdown in WaitForServerCloseMessage; it is
                        // reported as abnormal only if the connection was still open.
                        _logger.InfoFormat( "{0}: WebSocket read thread - object disposed exception", this );
                        if ( IsOpen )
                        {
                            await OnConnectionClose( new ConnectionCloseEventArgs( WebSocketCloseCode.ReserverdAbnormalClosure,
                                                                                   "unexpectedly closed by server, socket closed" ) ).ConfigureAwait( false );
                        }

                        break;
                    }

                    // Continuation frames carry no type of their own, so they are routed by the
                    // opcode recorded when the fragmented message began; they are forwarded only
                    // when that was a binary frame and dropped otherwise.
                    if ( frame.OpCode == WebSocketOpCode.ContinuationFrame )
                    {
                        //https://tools.ietf.org/html/rfc6455#section-5.4
                        if ( _multiFrameOpcode == WebSocketOpCode.BinaryFrame )
                        {
                            OnBinaryMultiFrame( frame.DecodedPayload, frame.IsFinBitSet );
                        }
                        //pings and pongs can apparently be fragmented though! ... not supporting for the time being
                        continue;
                    }
                
                    switch ( frame.OpCode )
                    {
                        case WebSocketOpCode.ConnectionClose:
                            // Parses the server's close frame, raises ConnectionClose and signals
                            // any CloseAsync waiter; the return ends the loop and the finally
                            // block skips a second close because IsOpen is now false.
                            await OnConnectionClose( frame.DecodedPayload ).ConfigureAwait( false );
                            _logger.InfoFormat( "{0}: WebSocket read thread - ConnectionClose", this );
                            return;
                        case WebSocketOpCode.Ping:
                            // Every ping is answered with a pong carrying the same payload before
                            // the loop reads on.
                            await OnPing( frame.DecodedPayload ).ConfigureAwait( false );
                            break;
                        case WebSocketOpCode.Pong:
                            OnPong( frame.DecodedPayload );
                            break;
                        case WebSocketOpCode.TextFrame:
                            // Text frames are not accepted: the connection is marked closed with
                            // ProtocolError, and because that clears IsOpen the while condition
                            // ends the loop.
                            await OnConnectionClose( new ConnectionCloseEventArgs( WebSocketCloseCode.ProtocolError, "unexpected text frame packet" ) )
                                .ConfigureAwait( false );
                            break;
                        case WebSocketOpCode.BinaryFrame:
                        {
                            // A binary frame with FIN set is a whole message; without FIN it opens
                            // a fragmented message, so its opcode is stored for the continuations
                            // that follow.
                            if ( frame.IsFinBitSet )
                            {
                                OnBinaryFrame( frame.DecodedPayload );
                            }
                            else
                            {
                                _multiFrameOpcode = frame.OpCode;
                                OnBinaryMultiFrame( frame.DecodedPayload, frame.IsFinBitSet );
                            }
                            break;
                        }
                    }
                }
            }
            catch ( Exception e )
            {
                //regardless of exception, closing is the same thing (cannot call OnClose / unexpected because that can call the close method on the socket which throws an exception in turn
                var ae = e as AggregateException;
                // An AggregateException wrapping exactly one error is unwrapped, so the type
                // checks below see the real cause.
                if ( ae != null && ae.InnerExceptions.Count == 1 )
                {
                    e = ae.InnerException;
                }

                // Thread aborts and task cancellations are expected shutdown paths and are logged
                // only at debug; the finally block still runs and raises the close if needed.
                if ( e is ThreadAbortException || e is TaskCanceledException )
                {
                    _logger.DebugFormat( "{1}: expected exception in read thread: {0}", e.Message, this );
                    return;
                }

                _logger.WarnFormat( "{1}: exception in read thread: {0}", e, this );
            }
            finally
            {
                // Guarantees subscribers hear about the close exactly once, however the loop
                // ended; when a close was already raised, IsOpen is false and this is skipped.
                if ( IsOpen )
                {
                    await OnConnectionClose( new ConnectionCloseEventArgs( WebSocketCloseCode.Normal, "Closed" ) ).ConfigureAwait( false );
                }

                _logger.InfoFormat("{0} -Read thread ended", this );
            }
        }

        /// <summary>
        /// The TLS stream owns the TCP stream (leaveInnerStreamOpen is false), so closing it closes
        /// the network stream too. The host name is passed as the TLS target, which is the name the
        /// validator's SAN check is weighed against.
        /// </summary>
        private async Task<Stream> GetStreamAsync(  TcpClient tcpClient, string host, Uri uri )
        {
            //note that this will be the cypher stream...
            var melvolinSslCertificateValidator = new MelvolinServerCertificateValidator( _serverRootCaPublicCert, uri );
            SslStream sslStream = new SslStream( tcpClient.GetStream( ), false, melvolinSslCertificateValidator.CheckForMelvolinBasedServerCertificate );
            _logger.DebugFormat( "{0} - Attempting to secure connection", this );
            await sslStream.AuthenticateAsClientAsync( host ).ConfigureAwait( false );
            _logger.DebugFormat( "{0} - Connection successfully secured", this );
            return sslStream;
        }

        /// <summary>
        /// Does nothing if already open. The order matters: resolve the address, connect TCP,
        /// record the local endpoint, secure with TLS, run the handshake and start the read thread,
        /// and only then arm the keep-alive timer so pings never precede the upgrade.
        /// </summary>
        public async Task OpenAsync( Uri uri )
        {
            if ( !IsOpen )
            {
                string host = uri.Host;
                int port = uri.Port;

                //websocket must be on a secure port 443, bu their convention is wss for our purposes:
                //https://stackoverflow.com/questions/8453173/secure-websocket-protocol-and-port
                if ( uri.Scheme.ToLower( ) != "wss" )
                {
                    // Only wss is accepted; the comparison lowercases the scheme first, so "WSS"
                    // also passes.
                    throw new NotSupportedException("WebSocket for MELVOLIN only support secure websocket connections");
                }

                _uri = uri;

                // A host that is already an IP literal skips resolution entirely.
                if ( !IPAddress.TryParse( host, out IPAddress ipAddress ) )
                {
                    try
                    {
                        //this gives us control / environment specific details in the unit tests where DNS name is unavailable
                        if ( _dnsHook != null )
                        {
                            ipAddress = _dnsHook(host);
                        }

                        // Reached when no hook is set or the hook returned null; resolution then
                        // uses DNS and takes the first address returned.
                        if ( ipAddress == null )
                        {
                            IPAddress[] hostIpAddresses = await Dns.GetHostAddressesAsync( host ).ConfigureAwait( true );
                            if ( hostIpAddresses.Length == 0 )
                            {
                                throw new WebSocketException( "failed to resolve host name '" + host + "'" );
                            }
                            ipAddress = hostIpAddresses[0];
                        }
                    }
                    catch ( Exception e )
                    {
                        // Resolution failures are logged with the host name and rethrown unchanged
                        // to the caller.
                        _logger.ErrorFormat("{2} - failed to get IP address for host '{0}': {1}", host, e.Message, this );
                        throw;
                    }
                }

                await InitTcpClient( ipAddress, port ).ConfigureAwait( false );
                //this is what the TCP/IP client picks as local end point
                LocalClientEndpoint = (IPEndPoint)_tcpClient.Client.LocalEndPoint;
                _stream = await GetStreamAsync( _tcpClient, host, _uri ).ConfigureAwait( false );
                await OpenAsync( _stream, _tcpClient.Client ).ConfigureAwait( false );

                // A keep-alive interval set before connecting is armed again here, replacing any
                // timer the setter created earlier.
                if ( _keepAliveInterval.HasValue )
                {
                    SetupKeepAliveTimer( _keepAliveInterval.Value );
                }
            }
        }

        /// <summary>
        /// Setting a new value replaces the timer at once, even before OpenAsync; setting null
        /// stops and disposes it. Assigning the current value again does nothing.
        /// </summary>
        public TimeSpan? KeepAliveInterval
        {
            get{ return _keepAliveInterval; }
            set
            {
                if ( _keepAliveInterval != value )
                {
                    _keepAliveInterval = value;
                    if ( _keepAliveInterval.HasValue )
                    {
                        SetupKeepAliveTimer( _keepAliveInterval.Value );
                    }
                    else
                    {
                        KillKeepAliveTimer( );
                    }
                }
            }
        }

        /// <summary>
        /// Unsubscribes, disposes and nulls the timer under the lock, so the elapsed and pong
        /// handlers, which use null-conditional calls, simply do nothing afterwards. Calling it
        /// with no timer is a no-op.
        /// </summary>
        private void KillKeepAliveTimer( )
        {
            lock ( _lock )
            {
                if ( _keepAliveTimer == null ) 
                {
                    return;
                }
                _keepAliveTimer.Stop( );
                _keepAliveTimer.Elapsed -= KeepAliveTimerElapsed;
                _keepAliveTimer.Dispose( );
                _keepAliveTimer = null;
            }
        }

        /// <summary>
        /// The old timer is removed before the new one is created, so an interval change never
        /// leaves two timers sending pings.
        /// </summary>
        private void SetupKeepAliveTimer( TimeSpan keepAliveInterval )
        {
            //ensure when changing the keep alive period, any current timer is ditched
            KillKeepAliveTimer();
            lock ( _lock )
            { 
                _keepAliveTimer          = new System.Timers.Timer( );
                _keepAliveTimer.Interval = keepAliveInterval.TotalMilliseconds;
                _keepAliveTimer.Elapsed  += KeepAliveTimerElapsed;
                // With a 30-second interval the first ping goes out 30 s after setup, and the next
                // only 30 s after its pong restarts the timer; if no pong arrives the timer stays
                // stopped and no further pings are sent.
                _keepAliveTimer.AutoReset = false; //single shot: Once the ping is sent, a pong must be received before the next timer is started (therefore this is always stopped before sending a ping)
                _keepAliveTimer.Enabled = true;
                //after the pong is received \ OR\ after not receiving a pong after some client defined amount of time the ws client should close the connection and try again
                //Why the time to send a pong may vary a lot in poor networking conditions the safest assumption that combines the specification with the need for a client to know
                //when its socket has failed is to close the connection if a client ping provokes a server time out. I.e. Ping followed by no pong is taken to mean the client must reconnect.
                //This is safer than depending on the server to open a connection (in keeping with having a resilient client side natured solution for offline devices?)
            }
        }

        /// <summary>
        /// Runs on a timer thread. It stops the timer under the lock, then sends a ping without
        /// awaiting it; SendAsync drops the ping if the connection is no longer open.
        /// </summary>
        private void KeepAliveTimerElapsed( object sender, ElapsedEventArgs e )
        {
            _logger.DebugFormat( "{0} - keep alive timeout {1} - send ping", this, KeepAliveInterval );
            //stop the timer from elapsing (ping, pong, timeout, ping)

            lock ( _lock )
            {
                _keepAliveTimer?.Stop( );
            }

            //send the ping request
            //do not wait or act on this in any way since the reception of the pong after the ping will start the keep alive timer up again
            SendPing( );
        }

        /// <summary>
        /// Start on the stopped one-shot timer begins a fresh full interval; after
        /// KillKeepAliveTimer the field is null and this does nothing.
        /// </summary>
        private void OnPong( object sender, PingPongEventArgs e )
        {
            lock ( _lock )
            {
                _keepAliveTimer?.Start( );
            }
        }

        /// <summary>
        /// The socket is created for the resolved address's family, so IPv4 and IPv6 addresses both
        /// connect.
        /// </summary>
        private async Task InitTcpClient( IPAddress ipAddress, int port )
        {
            _tcpClient = new TcpClient( ipAddress.AddressFamily )
            {
                 NoDelay = _noDelay
            };

            await _tcpClient.ConnectAsync( ipAddress, port ).ConfigureAwait( false );
        }

        /// <summary>
        /// Sends the HTTP upgrade request with a fresh 16-byte random key (24 characters in Base64)
        /// and checks the server's Sec-WebSocket-Accept against ComputeSocketAcceptString of that
        /// key; any mismatch throws WebSocketHandshakeFailedException and the connection is never
        /// marked open.
        /// </summary>
        private async Task PerformHandshake( Stream stream )
        {
            Uri   uri      = _uri;
            var   random   = new Random( );
            byte[] keyAsBytes = new byte[16];
            random.NextBytes( keyAsBytes );

            string secWebSocketKey = Convert.ToBase64String( keyAsBytes );

            const string fieldNameSecWebSocketAccept = "Sec-WebSocket-Accept";

            // The Host header always includes the port, and the request ends with a blank line as
            // HTTP requires.
            string handshakeRequestHeader =
                string.Format(
                              "GET {0} HTTP/1.1{4}" +
                              "Host: {1}:{2}{4}" +
                              "Upgrade: websocket{4}" +
                              "Connection: Upgrade{4}" +
                              "Sec-WebSocket-Key: {3}{4}" +
                              "Sec-WebSocket-Version: 13{4}{4}",
                              uri.PathAndQuery, uri.Host, uri.Port, secWebSocketKey, HttpHelper.HttpNewLine );

            byte[] bytesToSend = Encoding.UTF8.GetBytes( handshakeRequestHeader );
            await stream.WriteAsync( bytesToSend, 0, bytesToSend.Length, _cancellationToken ).ConfigureAwait( false );
            _logger.DebugFormat( "{0} - Handshake sent. Waiting for response.", this );

            // The capture takes the rest of the header line; '.' does not match the newline but
            // does match the carriage return, which the Trim below removes.
            string secWebSocketAcceptRegexString = $"{fieldNameSecWebSocketAccept}: (.*)";
            var    regex                         = new System.Text.RegularExpressions.Regex( secWebSocketAcceptRegexString );
            
            string serverResponse;

            try
            {
                // ReadHttpHeader reads one byte at a time, so any frame the server sends right
                // after the header is left in the stream for the read loop.
                serverResponse = await HttpHelper.ReadHttpHeader( stream ).ConfigureAwait( false );
            }
            catch (Exception e)
            {
                throw new WebSocketHandshakeFailedException( "Handshake unexpected failure", e );
            }

            string serverSecWebSocketAcceptString = ComputeSocketAcceptString( secWebSocketKey );
            // A response without the header, or an empty response from a closed stream, gives an
            // empty match value, which fails the comparison and throws.
            string serverResponseSecWebSocketAcceptString = regex.Match( serverResponse ).Groups[1].Value.Trim( );
            if ( serverSecWebSocketAcceptString != serverResponseSecWebSocketAcceptString )
            {
                throw new WebSocketHandshakeFailedException( $"Handshake failed because the accept string from the server '{serverResponseSecWebSocketAcceptString}' was not the expected string '{serverSecWebSocketAcceptString}'" );
            }
            _logger.DebugFormat( "{0} - Handshake response received. Connection upgraded to WebSocket protocol.", this );
        }

        /// <summary>
        /// Stops keep-alive pings first so none are sent after the close frame. If open, it sends a
        /// close frame whose payload is the two-byte status code, then hands the wait for the
        /// server's reply to a background task and returns without waiting.
        /// </summary>
        public async Task CloseAsync( WebSocketCloseCode status, string description )
        {
            KillKeepAliveTimer();
            if ( IsOpen )
            {
                //for normal closure and...
                //from: https://tools.ietf.org/html/rfc6455#section-5.5.1
                
                //doesn't mean we can send anymore data, rather that we're waiting for the server to close..."
                //After receiving a control frame indicating the connection should be closed, a peer discards any further data received on that connection, the TCP connection is then closed
                using ( var stream = new MemoryStream( ) )
                {
                    BinaryReaderWriter.WriteUShort( (ushort)status, stream, false );
                    await SendAsync( WebSocketOpCode.ConnectionClose, stream.ToArray() ).ConfigureAwait( false );
                    _logger.DebugFormat( "{0} - Sent websocket close message to server. Reason: GoingAway", this );
                }


                // The task is not awaited, so CloseAsync and Dispose return before the connection
                // is fully torn down.
                Task.Factory.StartNew( WaitForServerCloseMessage );
            }
        }

        /// <summary>
        /// Waits up to five seconds for the server's close frame, signalled from
        /// OnConnectionClose(byte[]). That method clears IsOpen before signalling, so IsOpen still
        /// being true here means no reply came, and the socket, TLS stream and TCP client are torn
        /// down from this side.
        /// </summary>
        private void WaitForServerCloseMessage( )
        {
            _connectionCloseWait.WaitOne( TimeSpan.FromSeconds( 5 ) );
            //the reminder and self-note is that WS close is graceful (slow) - in time most clients/servers will response!
            if ( IsOpen )
            {
                _logger.InfoFormat( "{0} - Server failed to respond with a close response. Closing the connection from the client side.", this );
                // Shutting down both directions first lets the pending read in the read loop end,
                // before the stream and client are closed and disposed.
                _tcpClient.Client.Shutdown( SocketShutdown.Both );

                _stream.Close( );
                _stream.Dispose( );
                 

                _tcpClient.Close( );
                _tcpClient.Dispose( );
            }

            _logger.InfoFormat( "{0} - Connection closed", this );
        }

        /// <summary>
        /// The wait handle is set only after subscribers ran and IsOpen was cleared, so
        /// WaitForServerCloseMessage sees the closed state when it wakes.
        /// </summary>
        private async Task OnConnectionClose( byte[] payload )
        {
            ConnectionCloseEventArgs args = await GetConnectionCloseEventArgsFromPayload( payload ).ConfigureAwait( false );
            await OnConnectionClose( args ).ConfigureAwait( false );
            _connectionCloseWait.Set( );
        }

        /// <summary>
        /// Blocks until the close frame is sent; the up-to-five-second wait for the server's reply
        /// still runs on its own task afterwards.
        /// </summary>
        public virtual void Dispose()
        {
            CloseAsync( WebSocketCloseCode.GoingAway, "graceful close" ).ConfigureAwait( false ).GetAwaiter( ).GetResult( );
        }

        /// <summary>
        /// Runs MainReadLoop; its id appears in the read loop's start-up log line.
        /// </summary>
        private          Thread             _readThread;
        private Func<string, IPAddress>     _dnsHook;
        private readonly bool                              _noDelay;
        /// <summary>
        /// Signalled when the server's close frame has been handled, releasing
        /// WaitForServerCloseMessage early.
        /// </summary>
        private readonly ManualResetEvent                  _connectionCloseWait;
        private readonly X509Certificate2                  _serverRootCaPublicCert;
        private          Stream                 _stream;
        private          TcpClient              _tcpClient;
        private          Uri                              _uri;
        private          TimeSpan?      _keepAliveInterval;
        private          System.Timers.Timer  _keepAliveTimer;
        /// <summary>
        /// Opcode of the fragmented message in progress, used to route continuation frames in
        /// MainReadLoop.
        /// </summary>
        private          WebSocketOpCode                  _multiFrameOpcode;
        private          Socket             _socket;
        /// <summary>
        /// Created per connection in OpenAsync; every write goes through SendAsync under _sendLock.
        /// </summary>
        private          WebSocketFrameWriter   _writer;
    }
}
