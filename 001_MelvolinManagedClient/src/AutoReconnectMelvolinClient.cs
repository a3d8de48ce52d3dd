using System;
using System.Threading;
using System.Threading.Tasks;
using Melvolin.ManagedClient.Internal;

namespace Melvolin.ManagedClient
{
    /// <summary>
    /// Encapsulates logic to automatically reconnect an MelvolinClient.
    /// This class creates an init a new MelvolinClient when it detects another has been closed.
    /// </summary>
    public sealed class AutoReconnectMelvolinClient : IDisposable
    {
        private readonly IAnyLog _log = Logging.GetLogger(typeof(AutoReconnectMelvolinClient));
        private readonly Object _lock = new Object();
        public static readonly TimeSpan DefaultReconnectCycle = TimeSpan.FromSeconds(10);

        private readonly ServiceId _connectorId;
        private readonly string _aKey;

        private readonly string _user;
        private readonly string _password;
        private readonly string _userAgent;

        private MelvolinClient _melvolinClient;
        Uri _customUri;

        /// <summary>
        /// Reconnect cycle.
        /// Has an initial default value of <code>DefaultReconnectCycle</code>. 
        /// </summary>
        public TimeSpan ReconnectCycle { get; set; }

        /// <summary>
        /// Returns possibly null reference to current melvolin client.
        /// </summary>
        public MelvolinClient MelvolinClient
        {
            get { return _melvolinClient; }
        }

        /// <summary>
        /// Event handler fired when a connection is closed.
        /// May be fired multiple times per connection.
        /// </summary>
        public event Action ConnectionClosed;

        /// <summary>
        /// Event handler fired when a connection is opened for the first time.
        /// </summary>
        public event Action<MelvolinClient> ConnectionOpened;

        /// <summary>
        /// Event handler fired when a connection fails.
        /// Event is raised once after each failure, before another reconnect attempt is made.
        /// </summary>
        public event Action<ClientConnectResult> ConnectFailed;

        /// <summary>
        /// Event handler fired when a connection retry timer start
        /// Event is raised once after each failure, before another reconnect attempt is made.
        /// </summary>
        public event Action OnReconnectStarted;

        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private bool _disposed;
        
        /// <summary>
        /// Create MELVOLIN Client that auto reconnects when the connection closes (or fails to connect at first)
        /// </summary>
        /// <param name="connectorId">Connector ID</param>
        /// <param name="aKey">AKey</param>
        /// <param name="userAgent">User Agent identifies your client software in Portal user logs</param>
        public AutoReconnectMelvolinClient(ServiceId connectorId, string aKey, string userAgent)
        {
            _connectorId = connectorId;
            _aKey = aKey;
            _userAgent = userAgent;
            ReconnectCycle = DefaultReconnectCycle;
        }

        /// <summary>
        /// Create MELVOLIN Client that auto reconnects when the connection closes (or fails to connect at first)
        /// </summary>
        /// <param name="connectorId">Connector ID</param>
        /// <param name="user">User name</param>
        /// <param name="password">Password</param>
        /// <param name="userAgent">User Agent identifies your client software in Portal user logs</param>
        public AutoReconnectMelvolinClient(ServiceId connectorId, string user, string password, string userAgent)
        {
            _connectorId = connectorId;
            _user = user;
            _password = password;
            _userAgent = userAgent;
            ReconnectCycle = DefaultReconnectCycle;
        }

        public override string ToString()
        {
            return string.Format("AutoReco for {0}", _connectorId);
        }

        /// <summary>
        /// Start connecting
        /// </summary>
        public void Start()
        {
            CreateMelvolinClientAndStartConnect();
        }

        internal HostnameResolverForTests.HostnameHook HostnameHook { get; set; }

        /// <summary>
        /// Use a custom URI for the PortalAPI endpoint.
        /// It's recommended to use https:// (with SSL encryption enabled) when using this method
        /// to override the PortalAPI endpoint.
        /// </summary>
        /// <param name="uri">PortalAPI endpoint</param>
        internal void UseCustomPortalApiEndpoint(Uri uri)
        {
            _customUri = uri;
        }

        /// <summary>
        /// This method creates a new MELVOLIN Client and start the connection process
        /// When a connection is closed, this method is invoked again.
        /// Events are raised when the client connects the first time and when it disconnects.
        /// </summary>
        private void CreateMelvolinClientAndStartConnect()
        {
            _log.InfoFormat("{0} - CreateMelvolinClientAndStartConnect", this);

            // Everything that reads or swaps _melvolinClient holds this lock, and disposal sets
            // _disposed under it, so no new client is created after Dispose.
            lock (_lock)
            {
                if (_disposed)
                    return;

                // At most one live client is allowed; a reconnect only starts after the previous
                // one has been detached and set to null.
                if (_melvolinClient != null)
                    throw new InvalidOperationException("MelvolinClient already initialized");

                // Create a new instance each time to obtain a new session id and re-subscribe to events
                _melvolinClient = !string.IsNullOrEmpty(_aKey)
                    ? new MelvolinClient(_connectorId, _aKey, _userAgent)
                    : new MelvolinClient(_user, _password, _connectorId, _userAgent);

                if (_customUri != null)
                    _melvolinClient.UseCustomPortalApiEndpoint(_customUri);

                _melvolinClient.HostnameHook = HostnameHook;

                _melvolinClient.Closed += MelvolinClientClosed;
            }

            // Connecting runs off the caller's thread, so Start returns at once and results come
            // only through the events.
            Task.Run(async () =>
            {
                MelvolinClient localRef = null;
                try
                {
                    lock (_lock)
                    {
                        // The field is copied under the lock because a close or a dispose may null
                        // it while this task is starting.
                        localRef = _melvolinClient;
                    }
                    if (localRef != null)
                    {
                        await localRef.ConnectAsync();
                        // Raised after every successful connect, including reconnects, not only
                        // the first one.
                        MelvolinClientOpened(localRef);
                    }
                }
                catch (ClientConnectException ex)
                {
                    // Client failed to connect
                    EventConnectFailedAndInitRetry(ex, localRef);
                }
                catch (Exception ex)
                {
                    // not expected, this method only throws ClientConnectException
                    EventConnectFailedAndInitRetry(ex, localRef);
                }
            }, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Any failure other than ClientConnectException is reported to handlers as
        /// UserSessionDenied.
        /// </summary>
        private void EventConnectFailedAndInitRetry(Exception connectException, MelvolinClient failedClient)
        {
            _log.InfoFormat("{2} - Failed to connect to {0}: {1}", _connectorId, connectException, this);

            // raise event
            var handler = ConnectFailed;
            if (handler != null)
            {
                var clientConnectException = connectException as ClientConnectException;
                handler(clientConnectException != null
                    ? clientConnectException.Result
                    : ClientConnectResult.UserSessionDenied);
            }

            // The failed client is unhooked, dropped and disposed so the next attempt can pass the
            // already-initialized check. A close that came first has already done so and set up
            // the retry.
            lock (_lock)
            {
                if (_melvolinClient != failedClient)
                {
                    return;
                }

                _melvolinClient = null;
            }

            failedClient.Closed -= MelvolinClientClosed;
            failedClient.Dispose();
            RetryCreatingMelvolinClient();
        }

        private void MelvolinClientOpened(MelvolinClient client)
        {
            _log.InfoFormat("{0} - Opened MELVOLIN client", this);
            if (ConnectionOpened != null)
                ConnectionOpened(client);
        }

        /// <summary>
        /// A close may arrive more than once; the swap under the lock means only the call that sees
        /// a non-null client disposes it.
        /// </summary>
        private void MelvolinClientClosed()
        {
            _log.InfoFormat("{0} - Closed MELVOLIN client", this);

            // raise event
            if (ConnectionClosed != null)
                ConnectionClosed();

            MelvolinClient localRef;
            lock (_lock)
            {
                localRef = _melvolinClient;
                _melvolinClient = null;
            }

            if (localRef != null)
            {
                localRef.Closed -= MelvolinClientClosed;
                localRef.Dispose();
            }

            // Retries after every close, so the client keeps reconnecting until Dispose.
            RetryCreatingMelvolinClient();
        }

        /// <summary>
        /// Exits early when disposed so that no further delay task is scheduled.
        /// </summary>
        private void RetryCreatingMelvolinClient()
        {
            lock (_lock)
            {
                if (_disposed)
                    return;
            }
            _log.InfoFormat("{0} - Setting up task to reconnect in {1}", this, ReconnectCycle);
            Task.Run(async () =>
            { 
                // Cancelling the token ends the wait with an exception inside the task, so no
                // reconnect follows Dispose.
                await Task.Delay(ReconnectCycle, _cancellationTokenSource.Token);
                // create another instance
                if (!_disposed)
                    CreateMelvolinClientAndStartConnect();
            }, _cancellationTokenSource.Token);
            // Raised once the retry is scheduled, before the delay has elapsed.
            OnReconnectStarted?.Invoke();
        }

        /// <summary>
        /// Dispose this AutoReconnectMelvolinClient and its discrete _melvolinClient
        /// </summary>
        public void Dispose()
        {
            MelvolinClient localRef;
            lock (_lock)
            {
                if (_disposed)
                    return;
                // The flag is set under the lock first so that a pending create or retry sees it
                // and stops.
                _disposed = true;

                localRef = _melvolinClient;
            }

            // Cancel is called outside the lock so continuations it runs cannot block on _lock.
            _cancellationTokenSource.Cancel();

            if (localRef != null)
                localRef.Dispose(); 
        }
    }
}
