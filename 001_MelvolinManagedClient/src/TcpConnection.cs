/*
 * Provides TCP connections tunnelled through a MelvolinClient, both opened by this side and
 * accepted from a remote one. ConnectAsync sends a connect request and waits for the Connected
 * state, which OnMessageFromRemote sets when the connect response arrives. The same dispatcher
 * passes data indications to the DataReceived event and counts send confirmations. SendAsync
 * splits data into chunks, sends each without waiting and raises a pending counter, which each
 * TcpSendResponse lowers while pulsing _confReceived. That counter forms the send window that
 * SendAsync and the close path wait on, and OnSocketClosed reports a close to subscribers as an
 * empty array.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Melvolin.ManagedClient.MelvolinMessages;
using Melvolin.ManagedClient.Internal;

namespace Melvolin.ManagedClient
{
    public sealed class TcpConnection : SocketBase, IGeneralTcpConnection
    {
        private static readonly IAnyLog Log =
            Logging.GetLogger(typeof(TcpConnection));

        /// <summary>
        /// Pulsed once per send confirmation and on close, to wake a waiter in
        /// WaitForPendingRequestsBelowThreshold.
        /// </summary>
        private readonly AutoResetEvent _confReceived = new AutoResetEvent(false);
        /// <summary>
        /// Counts sent chunks not yet confirmed. It is changed with Interlocked so increments from
        /// SendAsync and decrements from OnMessageFromRemote do not lose counts.
        /// </summary>
        private long _confTcpReqPending;
        /// <summary>
        /// Kept only for the failure log in OnMessageFromRemote.
        /// </summary>
        private IPEndPoint _connectTargetEndPoint;

        private int _dataBytesReceived;

        /// <summary>
        ///     ctor with default parameters
        /// </summary>
        /// <param name="client">client instance used for the TCP conection</param>
        public TcpConnection(MelvolinClient client)
            : base(client, Log)
        {
            InitDefaultBehaviour();
        }

        /// <summary>
        ///     ctor for a connection accepted from a remote client
        /// </summary>
        /// <param name="client">client instance used for the TCP conection</param>
        internal TcpConnection(MelvolinClient client, TcpServerConnectionIndication msg)
            : base(client, Log)
        {
            // An accepted connection takes its socket and endpoints from the indication and goes
            // straight to Connected. It is registered under the remote port, as ConnectAsync does
            // with its target port.
            Socket = msg.AcceptedSocket;
            LocalAddress = msg.LocalAddress;
            LocalPort = msg.LocalPort;
            RemoteAddress = msg.RemoteAddress;
            RemotePort = msg.RemotePort;
            Register(msg.RemotePort);
            UpdateState(ConnectionState.Connected);
            InitDefaultBehaviour();
            Log.InfoFormat("{0} - client connection accepted", this);
        }

        public IPAddress RemoteAddress { get; private set; }
        public ushort RemotePort { get; private set; }
        public IPEndPoint RemoteEndPoint => new IPEndPoint(RemoteAddress, RemotePort);
        public IPAddress LocalAddress { get; private set; }
        public bool IsSendConfirmed { get; set; }
        public bool SupportsUnconfirmedSend =>
            this.MelvolinClient.ServiceCapabilities.Contains(ServiceCapability.UnconfirmedTcpSend);

        public int MaxChunkPacketSize { get; set; }
        public int SendWindowSize { get; set; }

        public event Action<IGeneralTcpConnection, byte[]> DataReceived;

        /// <summary>
        /// Flushing waits until every sent chunk is confirmed, the same wait that runs before
        /// close.
        /// </summary>
        public async Task FlushAsync(CancellationToken cancellationToken)
        {
            await BeforeSendingClose(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        ///     client-side connect API call
        /// </summary>
        /// <param name="ipAddressOrHostname">e.g. 2001:db8:85a3::8a2e:370:7334 or a host name</param>
        /// <param name="port">local port on remote device</param>
        public async Task ConnectAsync(string ipAddressOrHostname, ushort port)
        {
            IPAddress addr;

            // A literal address is used as is; anything else is first resolved through the client.
            if (!IPAddress.TryParse(ipAddressOrHostname, out addr))
            {
                addr = await this.MelvolinClient.GetIpv4OrIpV6(ipAddressOrHostname).ConfigureAwait(false);
            }

            await ConnectAsync(addr, port).ConfigureAwait(false);
        }

        /// <summary>
        ///     client-side connect API call
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="port">local port on remote device</param>
        public async Task ConnectAsync(IPAddress ipAddress, ushort port)
        {
            _connectTargetEndPoint = new IPEndPoint(ipAddress, port);

            // Connecting is allowed only from Disconnected, so a second ConnectAsync on a live
            // connection throws.
            if (State != ConnectionState.Disconnected)
            {
                throw new InvalidOperationException(string.Format("can not connect while not disconnected but in state {0}", State));
            }

            Register(port);
            // The reply arrives as a TcpConnectResponse in OnMessageFromRemote, and the state
            // change made there is what WaitForState awaits.
            await this.MelvolinClient.SendMessage(new TcpConnectRequest(ipAddress, port), null).ConfigureAwait(false);

            await WaitForState(ConnectionState.Connected).ConfigureAwait(false);
            Log.InfoFormat("{0} - client connected", this);
        }

        internal long OpenSendRequests { get { return _confTcpReqPending; } }

        internal override IpProtocol Protocol
        {
            get { return IpProtocol.Tcp; }
        }

        private void InitDefaultBehaviour()
        {
            // By default sends are confirmed and chunks hold at most 10000 bytes. At most 20
            // chunks may await confirmation before SendAsync waits.
            IsSendConfirmed = true;
            MaxChunkPacketSize = 10000; // MAX_MSG_SIZE in messages.h
            SendWindowSize = 20;
        }

        protected override async Task BeforeSendingClose(CancellationToken cancellationToken)
        {
            // Threshold 1 means waiting until no chunk is unconfirmed. If that wait fails, the
            // close goes on and only logs the count.
            if (!await WaitForPendingRequestsBelowThreshold(1, cancellationToken).ConfigureAwait(false))
            {
                Log.InfoFormat("socket {0} - send window still open before close ({1})",
                    this, _confTcpReqPending);
            }
        }

        public async Task SendAsync(byte[] data)
        {
            this.MelvolinClient.CheckConnected();

            // The window is checked once per call, before chunking, so a large send can push the
            // count past SendWindowSize. For example, with 19 pending and 25000 bytes, chunks of
            // 10000, 10000 and 5000 are sent and the count reaches 22.
            if (IsSendConfirmed && (SendWindowSize <= Interlocked.Read(ref _confTcpReqPending)))
            {
                // Snapshot for the log line, taken before waiting.
                var openRequests = _confTcpReqPending;

                var watch = Stopwatch.StartNew();
                var result = await WaitForSendWindowOpen().ConfigureAwait(false);
                watch.Stop();
                Log.DebugFormat(
                    "{0} waiting to send TCP data {1} bytes, SendWindowSize = {2}, open requests before = {3} / after = {4}, took {5} ms, result {6}",
                    this, data.Length, SendWindowSize, openRequests,
                    _confTcpReqPending,
                    watch.ElapsedMilliseconds, result);
                if (!result)
                {
                    // A closed client ends the call silently without sending.
                    return;
                }
            }

            var positionInSendBuffer = 0;
            // Empty data skips the loop and sends nothing. The buffer changes size only for a
            // shorter final chunk.
            var sendBuffer = new byte[data.Length > MaxChunkPacketSize ? MaxChunkPacketSize : data.Length];
            while (positionInSendBuffer != data.Length)
            {
                // determine C# buffer to send
                var sendPacketSize = data.Length - positionInSendBuffer;
                if (sendPacketSize > MaxChunkPacketSize)
                {
                    sendPacketSize = MaxChunkPacketSize;
                }
                Array.Resize(ref sendBuffer, sendPacketSize);
                Array.Copy(data, positionInSendBuffer, sendBuffer, 0, sendPacketSize);
                // send
                await SendMessageWithoutWaitingForResponse(new TcpSendRequest(sendBuffer)).ConfigureAwait(false);
                // Counted after each chunk is handed off, even when IsSendConfirmed is false.
                Interlocked.Increment(ref _confTcpReqPending);
                positionInSendBuffer += sendPacketSize;
            }

            Log.DebugFormat("{0} sent TCP data {1} bytes; {2}, # req pending {3}", this, data.Length, Utils.ByteArrayToString(data, 4),
                _confTcpReqPending);
        }

        /// <summary>
        /// Returns true once the window opens and false when the wait ended because the client
        /// disconnected. It throws TimeoutException when the wait failed while the client is still
        /// connected.
        /// </summary>
        private async Task<bool> WaitForSendWindowOpen()
        {
            if (await WaitForPendingRequestsBelowThreshold(SendWindowSize, CancellationToken.None).ConfigureAwait(false))
            {
                return true;
            }

            if (this.MelvolinClient.IsConnected)
            {
                throw new TimeoutException(
                    string.Format("{0} - timeout waiting for send window to be open; SendWindowSize={1}, open requests={2}",
                        this, SendWindowSize, Interlocked.Read(ref _confTcpReqPending)));
            }

            Log.DebugFormat("WaitForSendWindowOpen not successful as client closed");
            return false;
        }

        private async Task<bool> WaitForPendingRequestsBelowThreshold(int threshold, CancellationToken cancellationToken)
        {
            if (Interlocked.Read(ref _confTcpReqPending) < threshold)
            {
                return true;
            }

            Log.DebugFormat("TcpConnection waits for pending confirmations == {0}, currently {1}",
                threshold - 1,
                Interlocked.Read(ref _confTcpReqPending));
            try
            {
                // The linked token lets either the caller's token or the client's own token cancel
                // the wait.
                using (var combinedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, this.MelvolinClient.CancellationToken)) {
                // Each wait is given the client's Timeout. Each wake re-reads the counter, because
                // a close or a confirmation may still leave it too high. The loop gives up,
                // returning false, when WaitOneAsync returns false or the client is no longer
                // connected.
                while (await _confReceived.WaitOneAsync(this.MelvolinClient.Timeout, combinedCancellationTokenSource.Token).ConfigureAwait(false) && this.MelvolinClient.IsConnected)
                {
                    if (Interlocked.Read(ref _confTcpReqPending) < threshold)
                    {
                        return true;
                    }
                }
                }
            }
            catch (TaskCanceledException)
            {
                // A cancel caused by the client's queue overflow is rethrown as
                // QueueOverflowException; any other cancel propagates unchanged.
                if (this.MelvolinClient.LastDisconnectReason == ClientDisconnectReason.ClientQueueOverflow)
                {
                    Log.InfoFormat("{0}: queue overflow detected", this);
                    throw new QueueOverflowException(string.Format("Client {0} disconnected due to queue overflow", this));
                }
                else
                {
                    Log.DebugFormat("{0}: task canceled", this);
                    throw;
                }
            }

            return false;
        }

        internal override void OnMessageFromRemote(MelvolinMessageWithSocket msg)
        {
            var connectResponse = msg as TcpConnectResponse;
            if (connectResponse != null)
            {
                // A nonzero Socket before the response, or a zero remote port in it, counts as a
                // failed connect. The state goes back to Disconnected and subscribers get the
                // close signal.
                if ((Socket != 0) || (connectResponse.RemotePort == 0))
                {
                    Log.ErrorFormat("connect failed to {0}, socket #{1}, msg={2}", _connectTargetEndPoint, Socket, msg);
                    UpdateState(ConnectionState.Disconnected);
                    OnSocketClosed();
                    return;
                }

                // The socket and both endpoints are filled in from the response before the state
                // changes to Connected.
                Socket = connectResponse.Socket;
                LocalAddress = connectResponse.LocalAddress;
                LocalPort = connectResponse.LocalPort;
                RemoteAddress = connectResponse.RemoteAddress;
                RemotePort = connectResponse.RemotePort;

                UpdateState(ConnectionState.Connected);
                return;
            }

            var dataInd = msg as TcpDataIndication;
            if (dataInd != null)
            {
                _dataBytesReceived += dataInd.Payload.Length;
                if (DataReceived == null)
                {
                    Log.FatalFormat("{0} - no event handler registered", this);
                }
                DataReceived?.Invoke(this, dataInd.Payload);
                return;
            }

            if (msg is TcpSendResponse)
            {
                // Each TcpSendResponse confirms one chunk: the count drops and one waiter is
                // woken.
                Interlocked.Decrement(ref _confTcpReqPending);
                Log.DebugFormat("connection {0} # req pending {1}", this, _confTcpReqPending);
                _confReceived.Set();
                return;
            }

            Log.FatalFormat("received unexpected msg {0}", msg);
        }

        internal override void OnSocketClosed()
        {
            // An empty array is the close signal; SimpleMelvolinHttpClient, for one, treats it as
            // the connection closing.
            DataReceived?.Invoke(this, new byte[] { }); // empty data indicates closed state
            Log.DebugFormat("{0} - data bytes received overall: {1}", this, _dataBytesReceived);
            // Wakes a send or close waiting on confirmations so it re-checks its loop condition.
            _confReceived.Set();
        }
    }
}
