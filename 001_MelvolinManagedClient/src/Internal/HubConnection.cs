/*
 * Wraps one WebSocket connection to the hub. ConnectAsync creates the socket with the CA
 * certificate given to the constructor, attaches handlers for the open, close and binary-frame
 * events, and waits for the socket to open. Incoming payloads are queued under a lock and handed
 * out one at a time by ReceiveAsync, which blocks the calling thread until data arrives or the
 * owner's token is cancelled. SendAsync lets only one write run at a time through a single-slot
 * semaphore. If more than 1000 payloads are waiting, new frames are dropped, QueueOverflowDetected
 * is set and the socket is closed. ConnectAsync must run before SendAsync, CloseAsync or
 * SetKeepAliveInterval, because those use the socket it creates.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Melvolin.ManagedClient.MelvolinMessages;
using Melvolin.ManagedClient.WebSocket;
using Melvolin.ManagedClient.WebSocket.Common;

namespace Melvolin.ManagedClient.Internal
{
    internal class HubConnection : IDisposable
    {
        /// <summary>
        /// PEM text that is turned into MelvolinCaPublic below.
        /// </summary>
        private static string MelvolinRootPublic = @"-----BEGIN CERTIFICATE-----
MIIGbzCCBFegAwIBAgIJAPCAj3vg4DgDMA0GCSqGSIb3DQEBCwUAMIHMMQswCQYD
VQQGEwJERTEWMBQGA1UECAwNTmllZGVyc2FjaHNlbjESMBAGA1UEBwwJT2xkZW5i
dXJnMR0wGwYDVQQKDBRTZWN1cmUgRGV2aWNlIEFjY2VzczElMCMGA1UECwwcU2Vj
dXJlIERldmljZSBBY2Nlc3MgUm9vdCBDQTEfMB0GA1UEAwwWc2VjdXJlZGV2aWNl
YWNjZXNzLm5ldDEqMCgGCSqGSIb3DQEJARYbaW5mb0BzZWN1cmVkZXZpY2VhY2Nl
c3MubmV0MCAXDTE0MDUxNTEzMDg1OFoYDzIwNTQwNTA1MTMwODU4WjCBzDELMAkG
A1UEBhMCREUxFjAUBgNVBAgMDU5pZWRlcnNhY2hzZW4xEjAQBgNVBAcMCU9sZGVu
YnVyZzEdMBsGA1UECgwUU2VjdXJlIERldmljZSBBY2Nlc3MxJTAjBgNVBAsMHFNl
Y3VyZSBEZXZpY2UgQWNjZXNzIFJvb3QgQ0ExHzAdBgNVBAMMFnNlY3VyZWRldmlj
ZWFjY2Vzcy5uZXQxKjAoBgkqhkiG9w0BCQEWG2luZm9Ac2VjdXJlZGV2aWNlYWNj
ZXNzLm5ldDCCAiIwDQYJKoZIhvcNAQEBBQADggIPADCCAgoCggIBAKEjlX0TKumY
f3nfclaKNZlesApAgKKji1fozDQzUkqnanQ2nM0rA4l0mEtNhR8YrJ/FyZ9lHRZc
zSWahcZqJCOWw+kjhbN5sIW+PeDakzF0N2fku9EFxxkEg5CsUkK2SGqONt+KIymA
prJGr/qVPiy65IIvvn/aNL1nF91k/KYYg9knkym2e+JtbOVKO4m6qAb3TJllKy7/
ZLHhoPqokScXXS2DWn2WHi3Yr+UUqrar77RYHJkbQx/ZJSyCSwjZ0SptvQgpnj99
cMG0QLyJPVjRvgAi21vv1tSv26erHqxO/6CLSeiLmwoWog31MsVVefEZL25BlBMb
y8HZd6IwILFNcyKxbEXpuu/rUxj3BHckMB40yTPmLkGLmXUBSJby6TTIAX6C8RIH
PK4WikSK5lX9Dixg0CWBgt43M2LzzRQZbBCxqioeHfRwfRHrkpjuq0EI1ieYcIXh
t3RNFUQNor4qatoel3A2LMASyZpKAx5hZ6nOxakszp/94rZARwyf2+ZzvddzWSP/
BC72j2Nl57eHBZUXDojusFh/YvXNejBlsBEW2driyNt135olvXuyP+kdIX+ITKOR
kqqWrQApgQBJY1/zmLUImIdtnH2BaTrOrPxNBrSltpblG9LcC+/Rcm83FT62tnwx
sA/Nm/ia/SQWtUcDdMQBMFGckd6acZVPAgMBAAGjUDBOMB0GA1UdDgQWBBTn879p
DiVojpRVm+mwlWmYEXwlQTAfBgNVHSMEGDAWgBTn879pDiVojpRVm+mwlWmYEXwl
QTAMBgNVHRMEBTADAQH/MA0GCSqGSIb3DQEBCwUAA4ICAQA0KNM2j2ln+1NcrvR3
YEFdBa3PqT+r0x16w3WnGcscWg7oUT2y9Lh7VsPNvMYB5svD3d2czGC+9ERbg+Vm
fkV6plce58y36X01LPHHQvU5nn7NWzxlrWVXpIOJk9jEorrA129fkwcOUSC9onB1
AkldkdVBudpqxu2VnZzztqHyn1Dggdl3UH/iT8zJ+VYgWin7vwdj0dnQuEpu21m0
L8egBCmOT3VJk9SPkZ0fnE2EY7m6M3aTQMltZEQdMST+GdC0VoKIKM9CP6ekGXum
3AuQMhGAvpZlupaqIwSx7v04f3MB4euu6RSuB4A0gY9OwHtwaIUSmZDvwEN4cBhY
evMO4Xfi3em5h02IxluWlFnBqBfU2e6ZJKziNeDaSAul1kKDxtsej7Ukk2fQeaAR
cU8f2fL+BS8KJhYcsjvMj1sfdSbFC18hLybYuNtwHJCsBU0s5I8AS2uE+P89FJIx
G4PSp4txmfs1UPyX7aLR4YrBZms9it6HDtoRQXzJAqZQprIbXtkTOD3W4EzffmFx
HbPVEHzlNGKRs8j/gxcGH9EC/MV5adKq3lRIzx6fNNswpYeBrmgocrKZWH8b9nsx
E55cLhnDSRjBHiBiFSTauSwhsL6OeszUchAjhqZTxQqMDAruu2+VQ7X6rKc7Aewb
IxU+ChHOQXb0veZbVzHQTtO3jA==
-----END CERTIFICATE-----
";

        /// <summary>
        /// The built-in root certificate; the default client configuration gives the same
        /// certificate as the hub CA that ConnectAsync passes to the WebSocketClient.
        /// </summary>
        internal static X509Certificate2 MelvolinCaPublic = new X509Certificate2(System.Text.Encoding.UTF8.GetBytes(MelvolinRootPublic));

        #region members

        /// <summary>
        /// Owner's token; cancelling it ends the waits in ConnectAsync and ReceiveAsync and a
        /// pending semaphore wait in SendAsync.
        /// </summary>
        private readonly CancellationToken _cancellationToken;

        private WebSocketClient _hubWebSocket;
        /// <summary>
        /// Separate source handed to the WebSocketClient; CloseAsync schedules its cancellation ten
        /// seconds ahead.
        /// </summary>
        private readonly CancellationTokenSource _webSocketCancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Disposed in Dispose, although the caller passed it in.
        /// </summary>
        private readonly X509Certificate _hubServerCert;
        private readonly IAnyLog _log;

        /// <summary>
        /// Received payloads in arrival order, guarded by _lock.
        /// </summary>
        private readonly Queue<byte[]> _dataReceived = new Queue<byte[]>();
        private readonly object _lock = new object();

        /// <summary>
        /// Auto-reset, so one Set releases one wait; ReceiveAsync therefore rechecks the queue
        /// after every wake-up.
        /// </summary>
        private readonly AutoResetEvent _dataReceivedEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set on both open and close, so ConnectAsync must check State after waiting to know which
        /// one happened.
        /// </summary>
        private readonly AutoResetEvent _stateChanged = new AutoResetEvent(false);

        /// <summary>
        /// One slot: at most one SendAsync writes to the socket at a time.
        /// </summary>
        private readonly SemaphoreSlim _writeSemaphore = new SemaphoreSlim(1, 1);

        #endregion

        #region construction / public properties

        public HubConnection(X509Certificate hubServerCaCert, CancellationToken cancellationToken,
                             TimeSpan keepAliveInterval, IAnyLog log)
        {
            _hubServerCert = hubServerCaCert ?? throw new ArgumentNullException(nameof(hubServerCaCert));
            _cancellationToken = cancellationToken;
            _log = log;
        }

        public WebSocketState State
        {
            get
            {
                // Only Open or Closed is reported; a socket that has not been created yet, or one
                // already disposed, counts as Closed.
                if (_hubWebSocket == null || !_hubWebSocket.IsOpen)
                {
                    return WebSocketState.Closed;
                }

                return WebSocketState.Open;
            }
        }

        /// <summary>
        /// application can check queue overflow
        /// </summary> 
        public bool QueueOverflowDetected { get; private set; }

        public IPEndPoint LocalClientEndpoint => _hubWebSocket?.LocalClientEndpoint;

        #endregion

        /// <summary>
        /// Clearing the field after disposal makes State read Closed afterwards.
        /// </summary>
        public void Dispose()
        {
            _hubServerCert?.Dispose();
            _hubWebSocket?.Dispose();
            _hubWebSocket = null;
        }

        public event EventHandler Closed;

        public override string ToString()
        {
            return $"HubConnection {State}";
        }

        /// <summary>
        /// connect to melvolin client hub
        /// </summary>
        public async Task ConnectAsync(Uri hubUri, TimeSpan timeout, HostnameResolverForTests.HostnameHook hostnameHook)
        {
            // The cast throws InvalidCastException if the certificate given to the constructor is
            // not an X509Certificate2.
            _hubWebSocket = new WebSocketClient(_webSocketCancellationTokenSource.Token, (X509Certificate2)_hubServerCert);
            if (hostnameHook != null)
            {
                _hubWebSocket.SetDnsHook(host => hostnameHook(host));
            }

            // Attached before OpenAsync, so an open or close event raised while opening still sets
            // _stateChanged.
            _hubWebSocket.ConnectionOpened += HubWebSocketOnOpened;
            _hubWebSocket.ConnectionClose += HubWebSocketOnClosed;
            _hubWebSocket.BinaryFrame += HubWebSocketOnDataReceived;

            _log.InfoFormat("open websocket connection to hub to {0}", hubUri);
            await _hubWebSocket.OpenAsync(hubUri);

            // The wait result is ignored and State decides: a timeout, a cancellation or a close
            // all end in ClientConnectException with HubConnectionError.
            WaitEventOrCancelled(_stateChanged, timeout);
            if (State != WebSocketState.Open)
            {
                throw new ClientConnectException(ClientConnectResult.HubConnectionError);
            }
        }

        private void HubWebSocketOnOpened(object sender, EventArgs e)
        {
            _log.DebugFormat("### opened callback");
            _stateChanged.Set();
        }

        private void HubWebSocketOnClosed(object sender, WebSocket.Events.ConnectionCloseEventArgs e)
        {
            _stateChanged.Set();
            Closed?.Invoke(this, e);
        }

        private void HubWebSocketOnDataReceived(object sender, WebSocket.Events.BinaryFrameEventArgs e)
        {
            if (e.Payload == null || e.Payload.Length == 0)
            {
                return;
            }

            // Captured before the lock, to tell whether this frame is the first to set the
            // overflow flag.
            var wasOverflow = QueueOverflowDetected;

            lock (_lock)
            {
                // Example: with 1001 payloads waiting, the frame is dropped and the flag is set;
                // with 1000, it is queued as the 1001st.
                if (_dataReceived.Count > AsyncTaskRunnerWithCounter.QueueSizeOverflowThreshold)
                {
                    QueueOverflowDetected = true;
                }
                else
                {
                    _dataReceived.Enqueue(e.Payload);
                    _dataReceivedEvent.Set();
                }
            }

            // Only the frame that first sets the flag logs and closes; later frames find the flag
            // already set and return here.
            if (wasOverflow == QueueOverflowDetected)
            {
                return;
            }

            _log.FatalFormat("Receive queue overflow in hub connection");
            // Not awaited, so the event handler returns while the close runs.
            CloseAsync(WebSocketCloseCode.MessageTooLarge, "Queue overflow");
        }


        public async Task SendAsync(MelvolinMessage msg)
        {
            // Serialized before the semaphore wait, so the semaphore is held only for the write
            // itself.
            var data = msg.GetBinaryData();

            // If the token is cancelled, OperationCanceledException is thrown before the try, so
            // Release is not called for a slot that was never taken.
            await _writeSemaphore.WaitAsync(_cancellationToken);
            try
            {
                await _hubWebSocket.SendAsync(data);
            }
            finally
            {
                _writeSemaphore.Release();
            }
        }

        /// <summary>
        /// The returned task is always already completed; any waiting happens on the calling thread
        /// before it returns.
        /// </summary>
        public Task<byte[]> ReceiveAsync()
        {
            lock (_lock)
            {
                // Fast path: returns queued data without consuming the event, which therefore can
                // stay set.
                if (_dataReceived.Count > 0)
                {
                    return Task.FromResult(_dataReceived.Dequeue());
                }
            }

            // One day; a wait that times out returns false, which ends the loop.
            const int loopTimeoutInSeconds = 60 * 60 * 24;
            var signaled = WaitEventOrCancelled(_dataReceivedEvent, TimeSpan.FromSeconds(loopTimeoutInSeconds));
            // Because the fast path leaves the event set, a wait can return with the queue empty,
            // so the loop goes back to waiting.
            while (signaled)
            {
                lock (_lock)
                {
                    if (_dataReceived.Count > 0)
                    {
                        return Task.FromResult(_dataReceived.Dequeue());
                    }
                }

                signaled = WaitEventOrCancelled(_dataReceivedEvent, TimeSpan.FromSeconds(loopTimeoutInSeconds));
            }

            // Reached on cancellation or after a full day with no data; the handler never queues
            // empty payloads, so an empty array cannot be mistaken for a received one.
            return Task.FromResult(Array.Empty<byte>());
        }

        /// <summary>
        /// block waiting for event or cancellation - return true if the event occured, false if cancelled
        /// </summary>
        private bool WaitEventOrCancelled(AutoResetEvent waitEvent, TimeSpan timeout)
        {
            // Index 0 is the cancellation handle and index 1 the event. A timeout returns
            // WaitTimeout, so only the event yields true; when both are signaled WaitAny reports
            // the lower index, so cancellation wins.
            var waitResult = WaitHandle.WaitAny(new WaitHandle[] { _cancellationToken.WaitHandle, waitEvent }, timeout);

            return waitResult == 1;
        }

        public async Task CloseAsync(WebSocketCloseCode status, string description)
        {
            // Gives the close handshake ten seconds before the socket's own token is cancelled.
            _webSocketCancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(10));
            await _hubWebSocket.CloseAsync(status, description);
        }

        public void SetKeepAliveInterval(TimeSpan keepAliveInterval)
        {
            // Requires ConnectAsync to have created the socket.
            _hubWebSocket.KeepAliveInterval = keepAliveInterval;
        }
    }
}
