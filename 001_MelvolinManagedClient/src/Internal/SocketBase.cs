/*
 * Base for protocol sockets carried over the client's message channel. It tracks a connection
 * state guarded by _lock, signals every change through an auto-reset event, and routes incoming
 * socket messages either to close handling or to the subclass. Once a socket has a local port it
 * is registered with the client through its inner SocketImpl adapter; it is unregistered on
 * dispose or forced close. Closing sends CloseSocketRequest, moves to Disconnecting, and waits
 * until a close response or indication sets Disconnected. Losing the client connection forces
 * Disconnected at once.
 */
using Newtonsoft.Json.Linq;

using Melvolin.ManagedClient.MelvolinMessages;

using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;


namespace Melvolin.ManagedClient.Internal
{
    public abstract partial class SocketBase : IDisposable
    {
        private readonly IAnyLog _log;
        private readonly SocketImpl _socketImpl;
        /// <summary>
        /// Remote socket number, stamped on each outgoing message. A value of 0 is what
        /// SocketConnections looks for when finding a socket still waiting for its number.
        /// </summary>
        internal ushort Socket;
        private ConnectionState _state; // communicates with another thread

        internal abstract IpProtocol Protocol { get; }
        internal abstract void OnMessageFromRemote(MelvolinMessageWithSocket msg);
        internal abstract void OnSocketClosed();
        /// <summary>
        /// Protected so subclasses can guard their own state with the same monitor. Monitor locks
        /// are reentrant, so UpdateState may be called while _lock is already held.
        /// </summary>
        protected readonly object _lock = new object();
        /// <summary>
        /// Auto-reset: each Set releases one waiter and clears. A Set with no waiter stays
        /// signalled until the next wait, so WaitForState rechecks State after every wake-up.
        /// </summary>
        private readonly AutoResetEvent _stateChanged = new AutoResetEvent(false);

        internal SocketBase(MelvolinClient client, IAnyLog log)
        {
            MelvolinClient = client;
            _log = log;
            _socketImpl = new SocketImpl(this);
            // Sets the state directly without signalling _stateChanged, so construction wakes no
            // waiter.
            State = ConnectionState.Disconnected;
        }

        public MelvolinClient MelvolinClient { get; }

        public ConnectionState State
        {
            get
            {
                lock (_lock)
                {
                    return _state;
                }
            }
            private set
            {
                lock (_lock)
                {
                    _state = value;
                }
            }
        }

        /// <summary>
        /// Register sets it. Dispose and ForceClose treat a nonzero value as meaning the socket is
        /// registered with the client.
        /// </summary>
        public ushort LocalPort { get; protected set; }

        // Public interface:

        public void Dispose()
        {
            try
            {
                // Only a Connected socket gets the full close handshake, and a Disconnecting one
                // is waited for. Connecting or Disconnected sockets go straight to unregistering.
                if (State == ConnectionState.Connected)
                {
                    try
                    {
                        // Runs the async close on the thread pool and blocks on it, so its awaits
                        // do not depend on the caller's synchronization context.
                        Task.Run(async () => await CloseAsync()).GetAwaiter().GetResult();
                    }
                    catch (AggregateException e)
                    {
                        _log.WarnFormat("MelvolinClient::Dispose - exceptions {0}", e);
                    }
                }
                else if (State == ConnectionState.Disconnecting)
                {
                    _log.DebugFormat("{0} waits to be disconnected", this);
                    // Waits up to MelvolinClient.Timeout; a TimeoutException from this wait falls
                    // into the general catch below and is logged as an error.
                    Task.Run(async () => await WaitForState(ConnectionState.Disconnected)).GetAwaiter().GetResult();
                }
            }
            catch (InvalidOperationException e)
            {
                _log.WarnFormat("ignoring exception during socket close of {1}: {0}", e, this);
            }
            catch (Exception e)
            {
                _log.ErrorFormat("error: exception during socket close of {1}: {0}", e, this);
            }

            // Unregistration happens whatever the close outcome, because failures above are only
            // logged.
            if (LocalPort != 0)
            {
                MelvolinClient.Unregister(_socketImpl);
            }
        }

        public override string ToString()
        {
            return $"{Protocol} socket #{Socket}, port #{LocalPort}";
        }


        private void ProcessMessageFromRemote(MelvolinMessageWithSocket msg)
        {
            // Both close messages end the socket. Disconnected wakes a pending WaitForState, and
            // OnSocketClosed runs instead of OnMessageFromRemote.
            if ((msg is CloseSocketResponse) || (msg is CloseSocketIndication))
            {
                UpdateState(ConnectionState.Disconnected);
                OnSocketClosed();
                return;
            }

            OnMessageFromRemote(msg);
        }

        internal async Task SendMessageWithoutWaitingForResponse(MelvolinMessageWithSocket msg)
        {
            // Overwrites whatever socket number the caller put on the message.
            msg.Socket = Socket;
            lock (_lock)
            {
                // The state moves to Disconnecting before the send, so a quick CloseSocketResponse
                // that sets Disconnected is not later replaced. A socket already Disconnected
                // stays so.
                if ((msg is CloseSocketRequest) && (_state != ConnectionState.Disconnected))
                { 
                    UpdateState(ConnectionState.Disconnecting);
                }
            }
            
            // With the client connection gone nothing is sent. The socket is closed locally
            // instead, which also ends a close in progress.
            if (MelvolinClient.IsConnected)
            {
                await MelvolinClient.SendMessage(msg, null);
            }
            else
            {
                ForceClose();
            }
        }

        internal async Task SendMessageAndWaitForResponse(MelvolinMessageWithSocket msg, Type responseType)
        {
            msg.Socket = Socket;
            // Unlike the send-only path, this neither changes state nor checks the client
            // connection.
            await MelvolinClient.SendMessageAndWaitForResponse(msg, responseType);
        }

        public async Task CloseAsync()
        {
            // Only a Connected socket is closed; in any other state the call returns at once.
            if (State == ConnectionState.Connected)
            {
                // The subclass hook runs before the close request goes out; the default does
                // nothing.
                await BeforeSendingClose(CancellationToken.None);
                SendMessageWithoutWaitingForResponse(new CloseSocketRequest());
                // Ends when a close message or a forced close sets Disconnected, or when the
                // client disconnects. Otherwise it throws TimeoutException after
                // MelvolinClient.Timeout.
                await WaitForState(ConnectionState.Disconnected).ConfigureAwait(false);
            }
        }

        protected virtual async Task BeforeSendingClose(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }

        /// <summary>
        /// Force closing of the socket due to connection loss
        /// </summary>
        private void ForceClose()
        {
            // Records whether the socket was in any state other than Disconnected. A second forced
            // close, or one after a normal close, therefore skips OnSocketClosed.
            bool wasClosed = State != ConnectionState.Disconnected;
            UpdateState(ConnectionState.Disconnected);
            if (LocalPort != 0)
            {
                MelvolinClient.Unregister(_socketImpl);
            }

            if (wasClosed)
                OnSocketClosed();
        }

        /// <summary>
        /// Returns once State equals expected. The wait also stops early when the client
        /// disconnects or the socket reaches Disconnected.
        /// </summary>
        protected async Task WaitForState(ConnectionState expected)
        {
            var watch = Stopwatch.StartNew();
            bool timeout;
            do
            {
                var elapsed = TimeSpan.FromMilliseconds(watch.ElapsedMilliseconds);
                // The whole wait is bounded by MelvolinClient.Timeout, however many state changes
                // arrive meanwhile.
                if (elapsed > MelvolinClient.Timeout)
                {
                    timeout = true;
                    break;
                }

                // Waits only for the time left: with a 10 s timeout and 3 s already spent, it
                // waits at most 7 s more. A false result means that time ran out.
                timeout = !await _stateChanged.WaitOneAsync(MelvolinClient.Timeout - elapsed).ConfigureAwait(false);
            } while (!timeout && State != expected && MelvolinClient.IsConnected && State != ConnectionState.Disconnected);

            watch.Stop();
            _log.InfoFormat("waiting on socket {0} for state expected '{1}' (actually: {2}) took {3}", this, expected,
                State, watch.Elapsed);
            // Reaching Disconnected while waiting for some other state is reported as a
            // communication failure, and it takes precedence over a timeout.
            if ((expected != ConnectionState.Disconnected) && (State == ConnectionState.Disconnected))
            {
                throw new IpCommunicationException($"{this} - state expected: {expected}, actual state: {State}");
            }
            // A timeout throws even if State has matched expected in the meantime, because the
            // timeout flag is checked on its own.
            if (timeout)
                throw new TimeoutException($"waiting on socket {this}/state {State} for state {expected} timed out");
        }

        /// <summary>
        /// LocalPort is set before the socket is handed to the client, because SocketImpl reports
        /// it live as Port when the client looks the socket up.
        /// </summary>
        protected void Register(ushort port)
        {
            UpdateState(ConnectionState.Connecting);
            LocalPort = port;
            MelvolinClient.Register(_socketImpl);
        }

        protected void UpdateState(ConnectionState newState)
        {
            _log.DebugFormat("socket {0} from state {1} to {2}", this, State, newState);
            State = newState;
            // Signals after the state is written, so a woken waiter reads the new value.
            _stateChanged.Set();
        }

        // Socket implementation:
        private partial class SocketImpl : ISocketConnection
        {
            /// <summary>
            /// The object the client holds in place of the socket. Every member forwards to the
            /// owning SocketBase, so Socket and Port are read live.
            /// </summary>
            private readonly SocketBase _this;

            public SocketImpl(SocketBase socketBase)
            {
                _this = socketBase;
            }

            public void OnMessageFromRemote(MelvolinMessageWithSocket msg)
            {
                _this.ProcessMessageFromRemote(msg);
            }

            public ushort Socket => _this.Socket;

            public ushort Port => _this.LocalPort;

            public IpProtocol Protocol => _this.Protocol;

            public void ForceClose()
            {
                _this.ForceClose();
            }

            public override string ToString()
            {
                return _this.ToString();
            }
        }
    }
}
