/*
 * Connects to a hub for one service ID and keeps that connection open. ConnectAsync first asks a
 * web service for connection info, then opens a hub connection, starts a dedicated read thread and
 * sends a hello request; the read thread processes the hello response and switches State to
 * Connected. Each outgoing request gets a wrapping byte message ID, and when a response is
 * expected it also gets an open-message entry that the read thread completes by matching IDs.
 * Other incoming messages go to registered socket connections or start a disconnect. Every
 * teardown path ends in InternalForcedClose, which cancels the shared token source, closes the
 * hub, releases pending waiters, joins the read thread and sets State to Disconnected.
 */
using Newtonsoft.Json.Linq;
using Melvolin.ManagedClient.Internal;
using static Melvolin.ManagedClient.Internal.HostnameResolverForTests;
using Melvolin.ManagedClient.MelvolinMessages;
using Melvolin.ManagedClient.WebSocket.Common;
using Melvolin.ManagedClient.WebSocket.Events;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using TaskCanceledException = System.Threading.Tasks.TaskCanceledException;

namespace Melvolin.ManagedClient
{
    /// <summary>
    /// Establishes and maintains connection to MELVOLIN Hub for a specified service ID.
    /// </summary>
    /// <seealso cref="IDisposable" />
    public class MelvolinClient : IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// The setter also pushes the hook into the web service caller, so the connection-info
        /// lookup and the hub connect in ConnectAsync, which receives HostnameHook directly,
        /// resolve names through the same hook.
        /// </summary>
        internal HostnameHook HostnameHook
        {
            get => _hostnameHook;
            set
            {
                _hostnameHook = value;
                _webServiceCaller.HostnameHook = value;
            }
        }
        private HostnameHook _hostnameHook;

        /// <summary>
        /// Interlocked.Increment returns the incremented value, so the first instance gets #2; the
        /// number appears only in ToString and in the task runner name of the read thread.
        /// </summary>
        private static int InstanceCounter = 1;
        private readonly int _uniqueId;
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

        private static readonly IAnyLog Log = Logging.GetLogger(typeof(MelvolinClient));

        /// <summary>
        /// Set on every increment and decrement of the counter below, so
        /// WaitForAllReceivedMessagesProcessed wakes up and re-reads the count after each change.
        /// </summary>
        private readonly AutoResetEvent _receivedUnprocessedMessagesCountChanged = new AutoResetEvent(false);
        /// <summary>
        /// Counts telegrams the read thread has taken in but not yet finished with; each is
        /// incremented once before parsing and decremented once on whichever path ends its
        /// handling.
        /// </summary>
        private long _receivedUnprocessedMessagesCount;
        /// <summary>
        /// Guards _state and _nextMessageId, which the caller's threads, the read thread and
        /// background close tasks all touch.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Sockets added through Register; ProcessReceivedMessage routes socket messages to them
        /// and InternalForcedClose force-closes them all.
        /// </summary>
        private readonly SocketConnections _openConnections = new SocketConnections();
        /// <summary>
        /// Requests still waiting for a response, keyed by message ID; every access locks the list
        /// itself rather than _lock.
        /// </summary>
        private readonly List<OpenMelvolinMessageEntry> _openMessages = new List<OpenMelvolinMessageEntry>();
        /// <summary>
        /// Set only by the access-key constructor; the user/password constructor sets _user
        /// instead, and GetConnectionInfo and ToString pick their branch by which one is non-null.
        /// </summary>
        private readonly string _aKey;
        /// <summary>
        /// Replaced with a fresh source on each ConnectAsync and cancelled by InternalForcedClose;
        /// its token bounds the waits for hello and response messages and the read loop.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private readonly string _user;
        private readonly string _userAgent;
        private readonly WebServiceCaller _webServiceCaller;
        /// <summary>
        /// Taken from the successful hello response and stamped into every message sent through
        /// SendMessage.
        /// </summary>
        private byte _clientId;
        private ConnectionInfoParser _connectionInfoParser;
        private HubConnection _hubConnection;
        private TimeSpan _timeout = DefaultTimeout;
        /// <summary>
        /// A byte, so IDs wrap from 255 back to 0 and repeat after 256 messages.
        /// </summary>
        private byte _nextMessageId;
        private readonly MelvolinClientInitParameters _parameters;
        /// <summary>
        /// Set after every processed message, whatever its type; ConnectAsync waits on it and then
        /// checks State to see whether the message was a successful hello response.
        /// </summary>
        private AutoResetEvent _receivedMessageEvent;
        private Thread _receiveThread;
        private ConnectionState _state = ConnectionState.Disconnected;
        /// <summary>
        /// Manual-reset, so it stays set once a ClientDisconnectIndication arrives until the next
        /// ConnectAsync resets it; the close handler and InternalForcedClose read it to learn that
        /// the hub announced the disconnect.
        /// </summary>
        private readonly ManualResetEvent _disconnectIndicationReceived = new ManualResetEvent(false);
        /// <summary>
        /// The background task started by HubConnectionOnClosed; ConnectAsync awaits it and clears
        /// it before a new session starts.
        /// </summary>
        private Task _disconnectByHubCloseTask;
        /// <summary>
        /// Null until a hello response arrives; ConnectAsync uses it to tell a rejected hello apart
        /// from no answer at all.
        /// </summary>
        private ClientConnectResult? _helloResponseStatus;


        /// <summary>
        /// Creates new client object responsible to establish and maintain connection
        /// to MELVOLIN Hub for a specified service ID (either given directly or resolved
        /// with Portal Web service).
        /// </summary>
        /// <param name="user">The Portal user name</param>
        /// <param name="password">The Portal user's password</param>
        /// <param name="serviceId">The service identifier (registration id or invitation id)</param>
        /// <param name="userAgent">A description of your application and its version, it will be transfered to web server</param>
        /// <exception cref="ArgumentNullException">user or password or serviceId or userAgent is null</exception>
        public MelvolinClient(string user, string password, ServiceId serviceId, string userAgent)
        {
            _uniqueId = Interlocked.Increment(ref InstanceCounter);
            _userAgent = userAgent ?? throw new ArgumentNullException(nameof(userAgent));
            _user = user ?? throw new ArgumentNullException(nameof(user));
            // The password is never stored in a field; only the web service caller receives it.
            if (password == null)
            {
                throw new ArgumentNullException(nameof(password));
            }

            ServiceId = serviceId ?? throw new ArgumentNullException(nameof(serviceId));

            // _state already starts as Disconnected, so this assignment raises neither Closed nor
            // PropertyChanged.
            State = ConnectionState.Disconnected;
            LastDisconnectReason = ClientDisconnectReason.Unknown;
            _parameters = MelvolinClientInitParameters.GetClientParameters();
            // At this point Timeout still returns the field initializer, DefaultTimeout (10 s);
            // later changes reach the caller through the Timeout setter.
            _webServiceCaller = new WebServiceCaller(_user, password, _parameters.ServerRoot, _parameters.GetWebserverCertificate(), Timeout, ServiceId);

        }

        /// <summary>
        /// Creates new client object
        /// to MELVOLIN Hub for a specified service ID.
        /// </summary>
        /// <param name="serviceId">The service identifier (registration id or invitation id)</param>
        /// <param name="aKey">The access key</param>
        /// <param name="userAgent">A description of your application and its version, it will be transfered to web server</param>
        /// <exception cref="ArgumentNullException">serviceId or aKey or userAgent is null</exception>
        public MelvolinClient(ServiceId serviceId, string aKey, string userAgent)
        {
            _uniqueId = Interlocked.Increment(ref InstanceCounter);
            _userAgent = userAgent ?? throw new ArgumentNullException(nameof(userAgent));
            ServiceId = serviceId ?? throw new ArgumentNullException(nameof(serviceId));
            // An empty key is rejected as well, but it is reported with the same
            // ArgumentNullException as a null key.
            if (string.IsNullOrEmpty(aKey))
            {
                throw new ArgumentNullException(nameof(aKey));
            }

            _aKey = aKey;

            State = ConnectionState.Disconnected;
            LastDisconnectReason = ClientDisconnectReason.Unknown;
            _parameters = MelvolinClientInitParameters.GetClientParameters();
            // This overload of WebServiceCaller takes the access key and service ID first and has
            // no user or password.
            _webServiceCaller = new WebServiceCaller(_aKey, ServiceId, _parameters.ServerRoot, _parameters.GetWebserverCertificate(), Timeout);
        }

        /// <summary>
        /// Holds the timeout used to wait for MELVOLIN Hub messages and Hub connect response
        /// </summary>
        public TimeSpan Timeout
        {
            get => _timeout;
            set
            {
                // The web service caller gets the same value, so web calls and hub waits share one
                // timeout.
                _timeout = value;
                _webServiceCaller.Timeout = value;
            }
        }

        /// <summary>
        /// If Hub connect was successful, the MELVOLIN Hub version will be provided here
        /// </summary>
        public string HubVersion { get; private set; }

        /// <summary>
        /// Filled from the hello response together with HubVersion, and left unchanged if the hello
        /// fails.
        /// </summary>
        public string ServiceVersion { get; private set; }

        /// <summary>
        /// Holds the IP address of the local machine, this is only available after a successful connect
        /// </summary>
        public IPAddress RemoteIp { get; private set; }

        /// <summary>
        /// If Hub connect was successful, the service capabilities as provided by service will be provided here
        /// </summary>
        public SortedSet<ServiceCapability> ServiceCapabilities { get; private set; }

        /// <summary>
        /// Holds the connection state of the client, its current value will raise 
        /// an INotifyPropertyChanged event and invoke the Closed event when changed to Disconnected.
        /// </summary>
        public ConnectionState State
        {
            get
            {
                // Reading under the same lock as the setter keeps readers on other threads in step
                // with the latest transition.
                lock (_lock)
                {
                    return _state;
                }
            }
            private set
            {
                // The flags are computed under the lock, but both events are raised after it is
                // released, so handlers never run while _lock is held.
                bool closed = false, stateChanged = false;
                lock (_lock)
                {
                    stateChanged = _state != value;
                    if (stateChanged)
                    {
                        Log.InfoFormat("{0} state: {1} -> {2}", this, _state, value);
                        var oldState = _state;
                        _state = value;
                        // Closed fires only when entering Disconnected from another state; for
                        // example, Disconnecting -> Disconnected raises it, while Disconnected ->
                        // Disconnected changes nothing.
                        if (_state == ConnectionState.Disconnected && oldState != ConnectionState.Disconnected)
                        {
                            closed = true;
                        }
                    }
                }

                if (closed)
                {
                    // Closed is raised before PropertyChanged for the same transition.
                    Closed?.Invoke();
                }

                if (stateChanged)
                {
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Holds the service identifier (as provided by user in the constructor)
        /// </summary>
        /// <value>
        /// The service identifier.
        /// </value>
        public ServiceId ServiceId { get; }

        /// <summary>
        /// Returns true if Hub connection is established
        /// </summary>
        public bool IsConnected => State == ConnectionState.Connected;

        /// <summary>
        /// Holds the reason when the last connection was terminated, valid after Closed event or State change to Disconnected
        /// </summary>
        public ClientDisconnectReason LastDisconnectReason { get; private set; }

        /// <summary>
        /// Returns a CancellationToken which is cancelled when the MelvolinClient object is closed.
        /// </summary>
        internal CancellationToken CancellationToken => _cancellationTokenSource.Token;

        /// <summary>
        /// Null whenever no hub connection exists, for example before the first connect or after
        /// InternalForcedClose.
        /// </summary>
        internal IPEndPoint LocalClientEndpoint => _hubConnection?.LocalClientEndpoint;

        public event PropertyChangedEventHandler PropertyChanged;
        public event Action Closed;

        /// <summary>
        /// Closes the connection to Hub if connected, closes all open sockets, releases all internal resources of the class.
        /// </summary>
        public void Dispose()
        {
            Log.InfoFormat("{0} - disposing", this);
            _webServiceCaller?.Dispose();
            // Only a Connected client is closed here; a client in Connecting or Disconnecting is
            // left as it is, and the web service caller has already been disposed above.
            if (State == ConnectionState.Connected)
            {
                // Runs CloseAsync on the thread pool and blocks Dispose until it finishes;
                // GetResult rethrows any failure without wrapping it.
                Task.Run(async () => await CloseAsync()).GetAwaiter().GetResult();
            }
        }

        public override string ToString()
        {
            // Before the hello response the client ID is 0, giving for example "MelvolinClient #3,
            // clientId #0/akey/<service id>".
            return $"MelvolinClient #{_uniqueId}, clientId #{_clientId}/" + (_aKey != null ? "akey" : _user ?? "") + $"/{ServiceId}";
        }
        /// <summary>
        /// Creates MELVOLIN Hub through MELVOLIN Web Service connect and connects to Hub
        /// </summary>
        /// <exception cref="InvalidOperationException"></exception>
        /// <exception cref="ClientConnectException"></exception>
        public async Task ConnectAsync()
        {
            // A connect is allowed only from Disconnected, so a second call while the first is
            // still Connecting throws.
            if (State != ConnectionState.Disconnected)
            {
                throw new InvalidOperationException($"cannot connect on already connected MelvolinClient to {ServiceId}");
            }

            if (_disconnectByHubCloseTask != null)
            {
                // protect againt disconnect task which is currently processing the closure
                // the disconnect task might need some milliseconds to cancel all messages and close. 
                // But Closed event will raised immediatelly after Hub closure.
                Log.InfoFormat("waiting for async close task from previous session");
                var closeWatch = Stopwatch.StartNew();
                try
                {
                    // The task was started with the previous session's token; if that token was
                    // cancelled before the task ran, awaiting it throws TaskCanceledException,
                    // which is swallowed below.
                    await _disconnectByHubCloseTask;
                }
                catch (TaskCanceledException)
                {
                    //this is the expected result
                }

                closeWatch.Stop();
                // A slow wait is only logged as fatal; the connect still goes ahead.
                if (closeWatch.ElapsedMilliseconds > 500)
                {
                    Log.FatalFormat($"waiting for disconnect task took {closeWatch.Elapsed}");
                }
                // Cleared so that a hub close in the new session can start its own close task.
                _disconnectByHubCloseTask = null;
            }

            // Without this reset, an indication left over from the previous session would make the
            // new session's close handler skip its own forced close.
            _disconnectIndicationReceived.Reset();
            _helloResponseStatus = null;

            _cancellationTokenSource?.Dispose();
            // InternalForcedClose cancels and disposes the source, so every session needs a fresh,
            // uncancelled one.
            _cancellationTokenSource = new CancellationTokenSource();
            // The stopwatch covers only the web-service lookup; for example, with a 10 s Timeout a
            // lookup that succeeds after 12 s still fails with WebserverTimeout.
            var timeoutWatch = Stopwatch.StartNew();
            _connectionInfoParser = await GetConnectionInfo();
            if (timeoutWatch.Elapsed > Timeout)
            {
                // handle dns resolver without timeout
                string text = $"TimeoutException: failed to prepare client connect within timeout ({timeoutWatch.Elapsed}/{Timeout})";
                Log.ErrorFormat($"{this}: {text}");
                throw new ClientConnectException(ClientConnectResult.WebserverTimeout, text);
            }

            // The hub connection gets the hub CA certificate from the init parameters, the session
            // token so InternalForcedClose can cancel its work, a fixed one-minute TimeSpan and
            // the shared logger.
            _hubConnection = new HubConnection(
                CertificateHelper.CreateCertFromTextRepresentation(_parameters.CaCertificateHub),
                _cancellationTokenSource.Token, TimeSpan.FromMinutes(1), Log);
            // The subscription is removed again in InternalForcedClose before the hub reference is
            // dropped.
            _hubConnection.Closed += HubConnectionOnClosed;

            // While State is Connecting, ProcessReceivedMessage accepts only a ClientHelloResponse
            // and logs anything else.
            State = ConnectionState.Connecting;
            var watch = Stopwatch.StartNew();
            await _hubConnection.ConnectAsync(_connectionInfoParser.HubUri, Timeout, HostnameHook);
            watch.Stop();
            Log.InfoFormat($"{this} - connect to hub via HubConnection {_hubConnection} took {watch.Elapsed}");

            // The event and the read thread exist before the hello is sent, so a fast response is
            // already read and processed.
            _receivedMessageEvent = new AutoResetEvent(false);
            _receiveThread = new Thread(ReadThread) { Name = "MelvolinClientReadThread" };
            _receiveThread.Start();

            // The user agent sent to the hub gets this assembly's version appended after a '#'.
            var request = new ClientHelloRequest($"{_userAgent}#{Assembly.GetExecutingAssembly().GetName().Version}",
                                                _connectionInfoParser.FullServiceId,
                                                _connectionInfoParser.SessionTicket);

            // The hello is sent directly on the hub rather than through SendMessage, because
            // SendMessage calls CheckConnected, which throws while State is still Connecting.
            request.MessageId = GetNextMessageId();
            await _hubConnection.SendAsync(request);

            // The event fires after any processed message, so an unexpected message still leaves
            // State at Connecting and leads into the failure branch, just as a timeout does.
            if (!await _receivedMessageEvent.WaitOneAsync(Timeout, _cancellationTokenSource.Token) || State != ConnectionState.Connected)
            {
                // A hello response arrived with a non-success status, so this is a rejection
                // rather than a timeout.
                if (_helloResponseStatus != null && _helloResponseStatus.Value != ClientConnectResult.Success)
                {
                    // Setting Disconnected straight from Connecting raises Closed. The following
                    // wait returns once the token source is cancelled, which InternalForcedClose
                    // does even when it finds the state already Disconnected, or once _timeout
                    // expires.
                    State = ConnectionState.Disconnected;
                    // ensure that all spawned fbox threads are finished before throwing exception
                    // to avoid initialize race conditions with the device when trying to reconnect
                    // the Process method on fbox is a bit lengthy later on, so for some Akeys it might happen
                    // that the Process is still in progress when trying to reconnect
                    if (!await _cancellationTokenSource.Token.WaitHandle.WaitOneAsync(_timeout, _cancellationTokenSource.Token))
                    {
                        Log.ErrorFormat("{0} - failed to wait for hub connection to be closed", this);
                    }

                    // The disconnect reason is ServiceNormalClose for every rejection status; the
                    // status itself travels in the exception.
                    LastDisconnectReason = ClientDisconnectReason.ServiceNormalClose;
                    throw new ClientConnectException(_helloResponseStatus.Value);
                }

                // Closes the hub connection and its read thread, so a later connect does not
                // share them with this attempt.
                await InternalForcedClose(ClientDisconnectReason.ClientHelloTimeout);
                // Reached when no response arrived in time or the response did not lead to
                // Connected, after the forced close above.
                throw new ClientConnectException(ClientConnectResult.HubTimeout);
            }

            // Sends an empty hostname through the hub; State is Connected by now, so SendMessage
            // accepts it. RemoteIp becomes the first returned address, or null for an empty
            // result.
            var addresses = await GetHostByNameAsync("");
            RemoteIp = addresses.Length != 0 ? addresses.First() : null;
        }

        internal async Task<ConnectionInfoParser> GetConnectionInfo()
        {
            // _user is set only by the user/password constructor, so an access-key client always
            // uses the access-key endpoint.
            var uri = _user != null ? _parameters.ConnectApiUri : _parameters.ConnectApiAKeyUri;
            return await GetConnectionInfo(_webServiceCaller, uri).ConfigureAwait(false);
        }

        /// <summary>
        /// The static overloads build a one-off WebServiceCaller with DefaultTimeout and no client
        /// instance, then share the same private lookup below.
        /// </summary>
        internal static async Task<ConnectionInfoParser> GetConnectionInfo(string user, string password, ServiceId serviceId, HostnameHook hostnameHook = null)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }

            if (password == null)
            {
                throw new ArgumentNullException(nameof(password));
            }

            if (serviceId == null)
            {
                throw new ArgumentNullException(nameof(serviceId));
            }

            var parameters = MelvolinClientInitParameters.GetClientParameters();
            var webServiceCaller = new WebServiceCaller(user, password, parameters.ServerRoot, parameters.GetWebserverCertificate(), DefaultTimeout, serviceId)
            {
                HostnameHook = hostnameHook
            };
            return await GetConnectionInfo(webServiceCaller, parameters.ConnectApiUri);
        }

        internal static async Task<ConnectionInfoParser> GetConnectionInfo(ServiceId serviceId, HostnameHook hostnameHook = null)
        {
            if (serviceId == null)
            {
                throw new ArgumentNullException(nameof(serviceId));
            }

            // Only full registration IDs are accepted here; the lookup is made with empty user and
            // password strings.
            if (serviceId.IsShort)
            {
                throw new ArgumentException("ID must be a registration ID");
            }

            var parameters = MelvolinClientInitParameters.GetClientParameters();
            var webServiceCaller = new WebServiceCaller(string.Empty, string.Empty, parameters.ServerRoot, parameters.GetWebserverCertificate(), DefaultTimeout, serviceId)
            {
                HostnameHook = hostnameHook
            };
            return await GetConnectionInfo(webServiceCaller, parameters.ConnectApiUri);
        }

        internal static async Task<ConnectionInfoParser> GetConnectionInfo(ServiceId serviceId, string aKey, HostnameHook dnsHook = null)
        {
            if (aKey == null)
            {
                throw new ArgumentNullException(nameof(aKey));
            }

            if (serviceId == null)
            {
                throw new ArgumentNullException(nameof(serviceId));
            }

            var parameters = MelvolinClientInitParameters.GetClientParameters();
            // The access-key overload uses ConnectApiAKeyUri, mirroring the instance method's
            // choice for clients without a user.
            var webServiceCaller = new WebServiceCaller(aKey, serviceId, parameters.ServerRoot, parameters.GetWebserverCertificate(), DefaultTimeout)
            {
                HostnameHook = dnsHook
            };
            return await GetConnectionInfo(webServiceCaller, parameters.ConnectApiAKeyUri);
        }

        private static async Task<ConnectionInfoParser> GetConnectionInfo(WebServiceCaller webServiceCaller, Uri uri)
        {
            // ConfigureAwait(false) lets the continuation run on any thread; the parser is built
            // from the raw API response.
            var apiResponse = await webServiceCaller.PerformWebServiceApiCall(uri).ConfigureAwait(false);

            return new ConnectionInfoParser(apiResponse);
        }

        private void HubConnectionOnClosed(object sender, EventArgs e)
        {
            // The event args are read as ConnectionCloseEventArgs; the MessageTooLarge close code
            // is what marks a queue overflow.
            var ce = e as ConnectionCloseEventArgs;
            bool queueOverflow = false;
            Log.InfoFormat($"{this}: hub connection terminated in state {State}: {ce}");
            queueOverflow = ce.Code == WebSocketCloseCode.MessageTooLarge;
            // Only one close task runs per session; later close events are ignored until
            // ConnectAsync clears the field.
            if (_disconnectByHubCloseTask != null)
            {
                Log.WarnFormat("received HubConnectionOnClosed event while disconnect task still existing");
                return;
            }

            // Waits up to 100 ms for a ClientDisconnectIndication. If it arrived, the read
            // thread's handler closes with the hub's reason; otherwise this task forces a close as
            // either queue overflow or TCP failure, without awaiting it.
            _disconnectByHubCloseTask = Task.Run(async () =>
            {
                if (await _disconnectIndicationReceived.WaitOneAsync(TimeSpan.FromMilliseconds(100)))
                {
                    Log.InfoFormat("received client disconnect indication processing Hub connection close task");
                }
                else
                {
                    InternalForcedClose(queueOverflow ? ClientDisconnectReason.ClientQueueOverflow : ClientDisconnectReason.ClientTcpFailure);
                }
            }, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Resolve a hostname against the MELVOLIN Hub optionally receiving an ipv4 and ipv6 address
        /// </summary>
        /// <param name="hostname">The hostname</param>
        /// <returns>an array of resolved ip-adresses</returns>
        public async Task<IPAddress[]> GetHostByNameAsync(string hostname)
        {
            // The response is matched by message ID on the read thread; if the client closes
            // first, the wait yields a null response.
            var request = new GetHostByNameRequest(hostname);
            var typedResponse = (GetHostByNameResponse)await SendMessageAndWaitForResponse(request, typeof(GetHostByNameResponse)).ConfigureAwait(false);
            return typedResponse.IpAddresses.ToArray();
        }

        /// <summary>
        /// Resolve a hostname against the MELVOLIN Hub to receive an ipv4 or fallback to an ipv6 address
        /// </summary>
        /// <param name="host">The hostname</param>
        /// <exception cref="DnsException">no ip-address for hostname found</exception>
        /// <returns>
        /// the ip-address
        /// </returns>
        /// <exception cref="DnsException">DNS resolve did not provide IPv4 or IPv6 address for " + host + " ("</exception>
        public async Task<IPAddress> GetIpv4OrIpV6(string host)
        {
            var addressList = await GetHostByNameAsync(host).ConfigureAwait(false);
            if (addressList.Length == 0)
            {
                throw new DnsException("DNS resolve failed for " + host);
            }

            var ipAddress = addressList.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
            if (ipAddress == null)
            {
                ipAddress = addressList.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetworkV6);
            }

            if (ipAddress == null)
            {
                // Reached only when addresses came back but none is IPv4 or IPv6; the message
                // lists all of them.
                throw new DnsException("DNS resolve did not provide IPv4 or IPv6 address for " + host + " (" + string.Join(", ", (IEnumerable<IPAddress>)addressList) + ")");
            }

            return ipAddress;
        }

        internal async Task<MelvolinMessage> SendMessageAndWaitForResponse(MelvolinMessage request, Type responseType)
        {
            OpenMelvolinMessageEntry msgEntry = null;
            // The entry is registered in the callback, after the ID is assigned and before the
            // send, so a response that arrives immediately on the read thread already finds it.
            var msgId = await SendMessage(request, messageId =>
            {
                msgEntry = new OpenMelvolinMessageEntry(messageId, responseType);
                Log.DebugFormat("{2}: open message with id {0}: {1}", messageId, request, this);
                lock (_openMessages)
                {
                    _openMessages.Add(msgEntry);
                }
            });

            try
            {
                bool received = msgEntry != null;
                if (received)
                {
                    // Ends when CheckIfResponseToOpenMessage or InternalForcedClose sets the
                    // entry's response, when Timeout expires, or when the session token is
                    // cancelled.
                    received = await msgEntry.Event.WaitOneAsync(Timeout, _cancellationTokenSource.Token);
                }

                // A timeout is reported only while still Connected; if the client is closing, the
                // method returns the entry's response, which is null after InternalForcedClose.
                if (!received && State == ConnectionState.Connected)
                {
                    string text = $"TimeoutException: failed to wait for response with msg id={msgId}, type={responseType}, request={request}";
                    Log.ErrorFormat($"{this}: {text}");
                    throw new TimeoutException(text);
                }
            }
            finally
            {
                // The entry is removed once the wait ends, whether through a response, a timeout
                // exception or an exception from the wait itself.
                lock (_openMessages)
                {
                    _openMessages.Remove(msgEntry);
                }
            }

            return msgEntry?.Response;
        }

        /// <summary>
        /// Closes the connection to Hub, closes all open sockets.
        /// </summary>
        /// <exception cref="InvalidOperationException"></exception>
        public async Task CloseAsync()
        {
            Log.InfoFormat($"{this}: closing");
            // Closing is allowed only from Connected; a client in Connecting or Disconnecting
            // throws here.
            if (State != ConnectionState.Connected)
            {
                throw new InvalidOperationException("cannot close a non-connected MelvolinClient");
            }

            await InternalForcedClose(ClientDisconnectReason.ClientNormalClose).ConfigureAwait(false);
        }

        private async Task InternalForcedClose(ClientDisconnectReason reason)
        {
            Log.InfoFormat($"{this}: InternalForcedClose state {State} reason {reason}");
            // A second closer, such as the close-handler task racing with CloseAsync, only makes
            // sure the token is cancelled and leaves the teardown to the first caller.
            if (State == ConnectionState.Disconnected || State == ConnectionState.Disconnecting)
            {
                if (!_cancellationTokenSource.IsCancellationRequested)
                {
                    _cancellationTokenSource.Cancel();
                }
                return;
            }

            // Disconnecting makes the read thread discard new telegrams and ProcessReceivedMessage
            // ignore messages already queued.
            State = ConnectionState.Disconnecting;
            LastDisconnectReason = reason;
            var sw = Stopwatch.StartNew();
            // Cancelling releases the response waits, the hello wait and the read loop's
            // condition, and cancels work started with this token.
            _cancellationTokenSource.Cancel();
            sw.Stop();
            Log.DebugFormat($"{this}: cancelling open tasks took {sw.Elapsed}");
            // Every registered socket connection is force-closed before the hub itself is closed.
            _openConnections.ForceClose();

            var hub = _hubConnection;
            if (hub != null)
            {
                if (hub.State == WebSocketState.Open)
                {
                    // The graceful close frame is sent only while the websocket is still Open.
                    await hub.CloseAsync(WebSocketCloseCode.Normal, "Graceful close");
                }

                // Disposal runs in the background, also for a hub that is already closed. An
                // ObjectDisposedException there means the hub is already gone and is ignored.
                Task.Run(() =>
                {
                    IgnoreObjectDisposedAndLogAllOtherExceptions(() => hub.Dispose());
                });
                if (reason != ClientDisconnectReason.ClientNormalClose)
                {
                    // maximal 100ms to wait for client hub closed callback
                    // assumption: non normal close means that client itself did not close the connection
                    if (!await _disconnectIndicationReceived.WaitOneAsync(TimeSpan.FromMilliseconds(100)))
                    {
                        Log.ErrorFormat("{0} - failed to wait for close event call done", this);
                    }
                }

                // Unsubscribing and clearing the field keep later close events of this hub from
                // being handled, and make the read loop's `_hubConnection != null` check end it.
                hub.Closed -= HubConnectionOnClosed;
                _hubConnection = null;
            }

            Log.DebugFormat($"{this}: closing - clearing open messages");
            // SetResponse(null) wakes every pending waiter; because State is no longer Connected,
            // each returns null instead of throwing a timeout.
            lock (_openMessages)
            {
                _openMessages.ForEach(m => m.SetResponse(null)); // cancel all pending message waiting
            }

            Log.DebugFormat($"{this}: closing - stopping receive thread");
            if (_receiveThread != null)
            {
                // The join is bounded to 2 s; a thread that does not stop is only logged, and the
                // reference is dropped either way.
                if (!_receiveThread.Join(2000))
                {
                    Log.FatalFormat("{1}: failed to stop read thread {0}", _receiveThread, this);
                }

                _receiveThread = null;
            }

            // Disposed here; ConnectAsync creates a new source for the next session.
            _cancellationTokenSource?.Dispose();
            Log.InfoFormat($"{this}: finished closing");
            // This last transition raises Closed and PropertyChanged, after all teardown steps
            // have run.
            State = ConnectionState.Disconnected;
        }

        public static bool CheckRegistrationId(string serviceId)
        {
            byte[] checkarray = new byte[]
            {  32,  33,   2,   3,   4,   5,   6,   7,   8,   9,
               255, 255, 255, 255, 255, 255, 255,  10,  11,  12,
                13,  14,  15,  16,  17,  34,  18,  19,  20,  21,
                22,  35,  23,  24,  25,  26,  27,  28,  29,  30,
                31,   0,   1 };

            // Dashes are removed and letters upper-cased first, so grouping and case do not
            // matter, but exactly 20 characters must remain.
            string rid = serviceId.Replace("-", "").ToUpperInvariant();
            if (rid.Length != 20)
            {
                return false;
            }

            ushort rid_sum = 0;
            for (int i = 0; i < 20; i++)
            {
                // The character code minus '0' is cast to byte, so characters below '0' wrap to
                // large values (a space gives 240) and fail the bounds check against the 43-entry
                // table, as do characters past its end.
                var pos = (byte)(rid[i] - '0');
                if (pos >= checkarray.Length)
                {
                    return false;
                }

                var val = checkarray[pos];
                // Table entries of 255 mark characters that may not appear anywhere in the ID.
                if (val == 255)
                {
                    return false;
                }

                // Table values of 32 or more are allowed only in the first four positions.
                if (i >= 4 && val >= 32)
                {
                    return false;
                }

                // The first 18 values are added, the 19th is subtracted times 32 and the 20th is
                // subtracted. For example, 18 values summing to 163 with a 19th of 5 and a 20th of
                // 3 give 163 - 160 - 3 = 0, which is accepted.
                if (i < 18)
                {
                    rid_sum += val;
                }
                else if (i == 18)
                {
                    rid_sum -= (ushort)(val << 5);
                }
                else
                {
                    rid_sum -= val;
                }
            }

            // ushort arithmetic wraps modulo 65536, a multiple of 64, so any underflow above
            // leaves this low-6-bit test unaffected.
            return (rid_sum & 0x3F) == 0;
        }

        /// <summary>
        /// Used for the background hub disposal, where no caller could observe an exception.
        /// </summary>
        private void IgnoreObjectDisposedAndLogAllOtherExceptions(Action action)
        {
            try
            {
                action();
            }
            catch (ObjectDisposedException)
            {
                // ignore
            }
            catch (Exception e)
            {
                Log.FatalFormat($"{this}: unexpected exception: {e}");
            }
        }

        /// <summary>
        /// Runs on the read thread's task runner, so several messages can be in progress at once;
        /// what happens depends on State at the moment of processing.
        /// </summary>
        private async Task ProcessReceivedMessage(MelvolinMessage msg)
        {
            Log.DebugFormat("{2}: received message {0} in state {1}", msg, State, this);
            switch (State)
            {
                case ConnectionState.Connecting:
                    // In Connecting, only a hello response is meaningful; it records the status so
                    // ConnectAsync can report a rejection.
                    if (msg is ClientHelloResponse rsp)
                    {
                        var helloResponseStatus = MapEnums.MapHelloResponseStatus(rsp.Status);
                        _helloResponseStatus = helloResponseStatus;
                        if (helloResponseStatus == ClientConnectResult.Success)
                        {
                            // Keepalive interval, versions, capabilities and client ID are stored
                            // before State switches, so Closed/PropertyChanged handlers and
                            // waiters on Connected see them filled.
                            _hubConnection.SetKeepAliveInterval(TimeSpan.FromSeconds(rsp.KeepaliveInterval));
                            HubVersion = rsp.HubVersion;
                            ServiceVersion = rsp.ServiceVersion;
                            ServiceCapabilities = rsp.ServiceCapabilities;
                            _clientId = rsp.ClientId;
                            State = ConnectionState.Connected;
                            Log.InfoFormat($"{this}: connected successfully with KeepAliveInterval {rsp.KeepaliveInterval} sec");
                        }
                        else
                        {
                            Log.ErrorFormat("ConnectAsync error connecting to {0}: {1}", ServiceId.ShortId, helloResponseStatus);
                        }
                    }
                    else
                    {
                        Log.FatalFormat("{1}: received unexpected msg while connecting: {0}", msg, this);
                    }
                    break;

                case ConnectionState.Connected:
                    // Matching is by message ID alone, and a matched response is consumed here
                    // unless it is a TcpSendResponse.
                    if (CheckIfResponseToOpenMessage(msg) 
                        && msg.GetType() != typeof(TcpSendResponse))
                    {
                        // no further processing here, but sending a packet via tcp might result in a TcpSendResponse which will be forwarded 
                        // as a response to a CloseSocketIndication
                    }
                    else
                    {

                        // handle MELVOLIN Hub messages here
                        if (msg is MelvolinMessageWithSocket withSocket)
                        {
                            ISocketConnection socketCon;
                            // Start and connect responses are matched by port and protocol among
                            // sockets not yet assigned, while every other socket message is
                            // matched by its socket number.
                            if (msg is UdpServerStartResponse udpServerStartResponse)
                            {
                                socketCon = _openConnections.FindUnassignedSocket(udpServerStartResponse.Port, IpProtocol.Udp);
                            }
                            else if (msg is TcpServerStartResponse tcpServerStartResponse)
                            {
                                socketCon = _openConnections.FindUnassignedSocket(tcpServerStartResponse.Port, IpProtocol.Tcp);
                            }
                            else if (msg is TcpConnectResponse tcpConnectResponse)
                            {
                                socketCon = _openConnections.FindUnassignedSocket(tcpConnectResponse.RemotePort, IpProtocol.Tcp);
                            }
                            else
                            {
                                socketCon = _openConnections.FirstSocket(withSocket.Socket);
                            }

                            if (socketCon != null)
                            {
                                socketCon.OnMessageFromRemote(withSocket);
                            }
                            else
                            {
                                // A close indication for a socket that is no longer registered is
                                // logged at debug level; any other unmatched socket message is
                                // logged as an error.
                                if (withSocket is CloseSocketIndication)
                                {
                                    Log.DebugFormat("{1}: received socket indication for socket #{0} which is already closed",
                                                    withSocket.Socket, this);
                                }
                                else
                                {
                                    Log.ErrorFormat("{2}: received socket message for unknown socket #{0}: {1}",
                                                withSocket.Socket, withSocket, this);
                                }
                            }
                        }
                        else if (msg is ClientDisconnectIndication disconnectIndication)
                        {
                            // Set before the close so HubConnectionOnClosed's task and
                            // InternalForcedClose's 100 ms wait both see that the hub announced
                            // this disconnect.
                            _disconnectIndicationReceived.Set();
                            // internal close might take some time, do this in background
                            // to ensure fast processing of the read thread which is needed to poll the close from portal
                            await Task.Run(async delegate
                            {
                                await InternalForcedClose(disconnectIndication.DisconnectReason).ConfigureAwait(false);
                            });
                        }
                        else
                        {
                            Log.ErrorFormat($"{this}: received unexpected message in connected state: {msg}");
                        }
                    }
                    break;
                // Once closing has started, incoming messages are dropped without routing.
                case ConnectionState.Disconnecting:
                case ConnectionState.Disconnected:
                    // ignore messages in these states
                    break;
                default:
                    Log.FatalFormat($"{this}: received socket message in undefined connection state {State}: {msg}");
                    break;
            }

            // Signalled after every message in every state, which is what ConnectAsync's hello
            // wait relies on.
            _receivedMessageEvent.Set();
        }

        private bool CheckIfResponseToOpenMessage(MelvolinMessage msg)
        {
            bool isResponseToOpenMessage = false;
            lock (_openMessages)
            {
                // The first open entry with the same message ID wins; because IDs wrap at 256, a
                // stale ID can only match if its entry is still open.
                var entry = _openMessages.FirstOrDefault(m => m.MessageId == msg.MessageId);
                if (entry != null)
                {
                    if (msg.GetType() != entry.ResponseType)
                    {
                        Log.FatalFormat("{3}: invalid response for msg id {0}, expected {1} but received {2}",
                            msg.MessageId, entry.ResponseType, msg, this);
                    }

                    // The response is delivered even when its type differs from the expected one;
                    // the mismatch is only logged.
                    entry.SetResponse(msg);
                    isResponseToOpenMessage = true;
                    Log.DebugFormat("{2}: found response for msg id {0}: {1}", msg.MessageId, msg, this);
                }
            }

            return isResponseToOpenMessage;
        }

        /// <summary>
        /// Runs on its own thread and blocks on each receive through .Result; the loop ends on
        /// cancellation, a cleared hub reference or an exception from the receive.
        /// </summary>
        private void ReadThread()
        {
            AsyncTaskRunnerWithCounter taskRunner = null;
            try
            {
                Log.InfoFormat($"{this}: read thread started with managed thread id #{_receiveThread.ManagedThreadId}");
                taskRunner = new AsyncTaskRunnerWithCounter(Log, $"MelvolinClient #{_uniqueId}");
                // Holds the bytes handed to MelvolinMessage.Parse; it is emptied after every parse
                // call.
                byte[] remainingMessage = new byte[0];
                while (!_cancellationTokenSource.IsCancellationRequested && _hubConnection != null)
                {
                    var hub = _hubConnection;
                    if (hub == null)
                    {
                        break;
                    }

                    var telegram = hub.ReceiveAsync().Result;
                    if (telegram.Length != 0)
                    {
                        // Incremented before parsing so that each telegram is decremented exactly
                        // once: for an unknown telegram, while disconnecting, after processing, or
                        // in the catch below.
                        IncreaseReceivedMessageProcessCount();
                        try
                        {
                            Array.Resize(ref remainingMessage, remainingMessage.Length + telegram.Length);
                            Array.Copy(telegram, 0, remainingMessage, remainingMessage.Length - telegram.Length, telegram.Length);
                            var melvolinMessage = MelvolinMessage.Parse(remainingMessage);
                            remainingMessage = new byte[0];

                            if (melvolinMessage == null)
                            {
                                DecreaseReceivedMessageProcessCount();
                                Log.WarnFormat("{2}: received unknown telegram of {0} bytes: {1}",
                                    telegram.Length, BitConverter.ToString(telegram), this);
                            }
                            else
                            {
                                Log.DebugFormat("{2}: received msg: {0} in client state {1}",
                                    melvolinMessage, State, this);
                                // While disconnecting, telegrams are dropped so the thread can
                                // reach the loop check and exit quickly.
                                if (State != ConnectionState.Disconnecting)
                                {
                                    // Processing is handed to the task runner so the read thread
                                    // keeps reading while a message, such as a disconnect
                                    // indication, awaits longer work.
                                    taskRunner.ProcessAsync(async () =>
                                    {
                                        await ProcessReceivedMessage(melvolinMessage);
                                        DecreaseReceivedMessageProcessCount();
                                    });
                                }
                                else
                                {
                                    // no extra task processing while disconnecting, we need to stop fast
                                    DecreaseReceivedMessageProcessCount();
                                }
                            }
                        }
                        catch
                        {
                            DecreaseReceivedMessageProcessCount();
                            throw;
                        }
                    }
                }

                Log.DebugFormat("{0}: leaving read loop, cancel = {1}, hub connection state {2}", this, _cancellationTokenSource.IsCancellationRequested, _hubConnection?.State);
            }
            catch (QueueOverflowException)
            {
                // stop processing immediately
                taskRunner?.Stop();
                // Stopped tasks will never decrement the counter, so it is zeroed by hand; the
                // forced close is started without awaiting it.
                _receivedUnprocessedMessagesCount = 0;
                InternalForcedClose(ClientDisconnectReason.ClientQueueOverflow);
            }
            catch (Exception e)
            {
                // .Result wraps failures in an AggregateException; unwrapping a single inner
                // exception lets the type checks below see the real cause.
                if (e is AggregateException ae && ae.InnerExceptions.Count == 1)
                {
                    e = ae.InnerException;
                }

                // These exceptions are the normal end of a receive during shutdown and are logged
                // only at debug level.
                if (e is ThreadAbortException || e is WebSocketException || e is TaskCanceledException)
                {
                    Log.DebugFormat("{1}: expected exception in read thread: {0}", e.Message, this);
                }
                else
                {
                    Log.WarnFormat("{1}: exception in read thread: {0}", e, this);
                }
            }
            finally
            {
                // Waits for every queued processing task before the thread ends; if any is still
                // open, it is logged as fatal.
                if (taskRunner != null && !taskRunner.StopAndWaitForAllFinished())
                {
                    Log.FatalFormat("{1}: failed to process all tasks, open: {0}", taskRunner.TasksRunning, this);
                }

                Log.InfoFormat($"{this}: Read thread ended");
            }
        }

        private void DecreaseReceivedMessageProcessCount()
        {
            // The counter changes before the event is set, so a woken waiter always reads the new
            // value.
            Interlocked.Decrement(ref _receivedUnprocessedMessagesCount);
            // set event finally, to ensure that clients waiting for processed messages see the value
            _receivedUnprocessedMessagesCountChanged.Set();
        }

        private void IncreaseReceivedMessageProcessCount()
        {
            Interlocked.Increment(ref _receivedUnprocessedMessagesCount);
            _receivedUnprocessedMessagesCountChanged.Set();
        }

        /// <summary>
        /// blocks until all internal received messages are processed, max. wait 250ms
        /// </summary>
        internal void WaitForAllReceivedMessagesProcessed()
        {
            // Each pass waits with the time left from 250 ms, at least 1 ms; for example, after
            // 240 ms it waits up to 10 ms, and the loop stops once more than 250 ms have passed.
            Stopwatch sw = Stopwatch.StartNew();
            while (Interlocked.Read(ref _receivedUnprocessedMessagesCount) != 0
                   && sw.ElapsedMilliseconds <= 250)
            {
                Log.InfoFormat("WaitForReceivedMessagesProcessed has to wait");
                int toWaitMs = (int)Math.Max(1, 250 - sw.ElapsedMilliseconds);
                _receivedUnprocessedMessagesCountChanged.WaitOne(toWaitMs);
            }

            // A count that is still non-zero is only logged, together with the open messages; the
            // method returns normally.
            var count = Interlocked.Read(ref _receivedUnprocessedMessagesCount);
            if (count != 0)
            {
                string openMsg;
                lock (_openMessages)
                {
                    openMsg = string.Join(", ", _openMessages);
                }
                Log.FatalFormat($"WaitForReceivedMessagesProcessed ended with {count} message count, openMessages = {openMsg}");
            }
        }

        internal async Task<byte> SendMessage(MelvolinMessage msg, Action<byte> messageIdBeforeSendHandler = null)
        {
            // Throws unless Connected, which is why the hello request in ConnectAsync bypasses
            // this method.
            CheckConnected();

            msg.ClientId = _clientId;
            msg.MessageId = GetNextMessageId();
            // The callback runs after the ID is assigned but before the send, which is how
            // SendMessageAndWaitForResponse registers its entry in time.
            messageIdBeforeSendHandler?.Invoke(msg.MessageId);
            Log.DebugFormat("{2}: sending msg: {0} in client state {1}", msg, State, this);
            try
            {
                await _hubConnection.SendAsync(msg);
            }
            catch (TaskCanceledException)
            {
                // A cancelled send after a queue-overflow disconnect is reported as
                // QueueOverflowException, so callers see the cause rather than a plain
                // cancellation.
                if (LastDisconnectReason == ClientDisconnectReason.ClientQueueOverflow)
                {
                    throw new QueueOverflowException($"Client {this} disconnected due to queue overflow");
                }

                throw;
            }
            catch (System.IO.IOException)
            {
                // An I/O failure is reported as an overflow only when the hub connection says it
                // detected one; otherwise the original exception propagates.
                if (_hubConnection.QueueOverflowDetected)
                {
                    throw new QueueOverflowException($"Client {this} disconnected due to queue overflow");
                }

                throw;
            }

            return msg.MessageId;
        }

        private byte GetNextMessageId()
        {
            byte msgId;
            lock (_lock)
            {
                // Post-increment under _lock: the first call returns 0, and after 255 the counter
                // wraps back to 0.
                msgId = _nextMessageId++;
            }

            return msgId;
        }

        internal void CheckConnected()
        {
            if (State != ConnectionState.Connected)
            {
                // A client closed by queue overflow reports it with a distinct exception type, so
                // callers can tell it apart from sending while not connected.
                if (LastDisconnectReason == ClientDisconnectReason.ClientQueueOverflow)
                {
                    throw new QueueOverflowException($"Client {this} disconnected due to queue overflow");
                }

                throw new InvalidOperationException($"trying to send MELVOLIN message while not connected ({State})");
            }
        }

        internal void Register(ISocketConnection connection)
        {
            // Registered connections receive socket messages from ProcessReceivedMessage and are
            // force-closed when the client closes.
            Log.InfoFormat("{2}: Adding {0} from {1}", connection, _openConnections, this);
            _openConnections.Add(connection);
        }

        internal void Unregister(ISocketConnection connection)
        {
            Log.InfoFormat("{2}: Removing {0} from {1}", connection, _openConnections, this);
            _openConnections.Remove(connection);
        }

        internal void UseCustomPortalApiEndpoint(Uri uri)
        {
            // Affects only the connection-info lookups of this instance; the static
            // GetConnectionInfo overloads create their own callers.
            _webServiceCaller.UseCustomPortalApiEndpoint(uri);
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // CallerMemberName fills in "State" when this is called from the State setter.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
