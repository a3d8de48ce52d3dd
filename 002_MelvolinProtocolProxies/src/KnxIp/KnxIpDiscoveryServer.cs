/*
 * Shares one set of KNXnet/IP discovery sockets among all proxies by counting references.
 * GetRunningServerInstance hands out a KnxIpDiscoveryServerRef. The first reference binds a UDP
 * socket on port 3671 for each multicast-capable IPv4 address plus loopback and starts one receive
 * thread per socket. Releasing the last reference closes them and clears the static instance, so
 * the next request builds a new server. Each receive thread parses search requests and raises the
 * server event, which every reference forwards to its own subscriber together with a callback that
 * replies through the receiving socket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Melvolin.ManagedClient;
using Melvolin.ManagedClient.Internal;
using Melvolin.ProtocolProxies.KnxIp.KnxIpMessages;

namespace Melvolin.ProtocolProxies.KnxIp
{
    /// <summary>
    /// This class receives KNXnet/IP search requests on all multicast capable IPv4 interfaces and passes them to the registered handlers.
    /// </summary>
    internal class KnxIpDiscoveryServer
    {
        #region static data

        /// <summary>
        /// The current shared server. Stop sets it back to null once the last reference is
        /// released.
        /// </summary>
        static KnxIpDiscoveryServer _instance;

        #endregion

        /// <summary>
        /// Number of live references, changed only under _lock. The discovery sockets are open
        /// while it is above zero.
        /// </summary>
        int _refCount;

        static readonly IAnyLog Log = Logging.GetLogger(typeof (KnxIpDiscoveryServer));

        /// <summary>
        /// current discovery threads for each local network interface (thread,socket)
        /// </summary>
        readonly List<Tuple<Thread, UdpClient>> _discoveryReceiver = new List<Tuple<Thread, UdpClient>>();

        /// <summary>
        /// lock for thread sync
        /// </summary>
        readonly object _lock = new object();

        KnxIpDiscoveryServer()
        {
        }

        /// <summary>
        /// Every reference subscribes here, so each search request reaches all references.
        /// </summary>
        event KnxIpDiscoveryServerRef.SearchRequestReceived OnSearchRequest;

        /// <summary>
        /// Handle held by one user of the shared server. Construction takes a reference and
        /// subscribes; each Dispose unsubscribes and releases one reference.
        /// </summary>
        internal class KnxIpDiscoveryServerRef : IDisposable
        {
            readonly KnxIpDiscoveryServer _server;

            public KnxIpDiscoveryServerRef(KnxIpDiscoveryServer server)
            {
                _server = server;
                // If AddRef throws because the sockets could not be opened, the constructor fails
                // before subscribing, so no handler is left registered.
                _server.AddRef();
                _server.OnSearchRequest += ServerOnOnSearchRequest;
            }

            public void Dispose()
            {
                _server.OnSearchRequest -= ServerOnOnSearchRequest;
                _server.Release();
            }

            public event SearchRequestReceived OnSearchRequest;

            void ServerOnOnSearchRequest(IPEndPoint sender, SearchRequest request, Action<SearchResponse, IPEndPoint> sendResponse)
            {
                if (OnSearchRequest != null)
                {
                    OnSearchRequest(sender, request, sendResponse);
                }
                else
                {
                    Log.WarnFormat("{0} cannot be processed as not handler registered", request);
                }
            }

            public delegate void SearchRequestReceived(IPEndPoint sender, SearchRequest request, Action<SearchResponse, IPEndPoint> sendResponse);
        }

        /// <summary>
        /// Throws rather than let the count go below zero. Dropping to zero stops all receivers
        /// while the lock is held, so a concurrent AddRef cannot start sockets while the old ones
        /// are being closed.
        /// </summary>
        void Release()
        {
            lock (_lock)
            {
                if (_refCount == 0)
                {
                    throw new InvalidOperationException("call to release with refcount == 0");
                }

                if (--_refCount == 0)
                {
                    Stop();
                }

                Log.DebugFormat("discovery server release, new refcount = {0}", _refCount);
            }
        }

        void AddRef()
        {
            lock (_lock)
            {
                ++_refCount;

                // create discovery sockets on first reference
                if (_refCount == 1)
                {
                    try
                    {
                        Start();
                    }
                    catch
                    {
                        // A failed start closes what it opened and takes no reference.
                        Stop();
                        --_refCount;
                        throw;
                    }
                }

                Log.DebugFormat("discovery server addref, new refcount = {0}", _refCount);
            }
        }

        /// <summary>
        /// Binds one socket per address. ReuseAddress together with ExclusiveAddressUse set to
        /// false lets several sockets on this machine share port 3671. If a bind or join fails,
        /// that socket is closed and the exception is rethrown. Sockets already set up stay in
        /// _discoveryReceiver for the caller's Stop to close.
        /// </summary>
        void Start()
        {
            var myBindAddrList = GetIpAddressesToBind();

            foreach (var ipAddress in myBindAddrList)
            {
                var discoverySocket = new UdpClient();
                try
                {
                    discoverySocket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    discoverySocket.ExclusiveAddressUse = false;
                    discoverySocket.Client.Bind(new IPEndPoint(ipAddress, 3671));

                    // Search requests arrive on this multicast group. Joining it with the
                    // interface address makes each socket receive the group traffic of its own
                    // interface.
                    var multicastAddress = IPAddress.Parse("224.0.23.12");

                    discoverySocket.JoinMulticastGroup(multicastAddress, ipAddress);
                }
                catch
                {
                    discoverySocket.Close();
                    throw;
                }

                var thread = new Thread(LocalDiscoveryReceiver) {Name = string.Format("Discovery thread for {0}", discoverySocket.Client.LocalEndPoint)};

                // The pair is listed before its thread starts, so Stop can find and close every
                // socket that has a running thread.
                _discoveryReceiver.Add(new Tuple<Thread, UdpClient>(thread, discoverySocket));

                thread.Start(discoverySocket);

                Log.InfoFormat("created discovery socket and worker thread for {0}", ipAddress);
            }
        }

        /// <summary>
        /// Closes all sockets before joining any thread, so every receiver leaves its blocking
        /// Receive at once and the one-second waits don't add up. A thread still alive after its
        /// wait is aborted. Callers hold _lock.
        /// </summary>
        void Stop()
        {
            foreach (var receiver in _discoveryReceiver)
            {
                receiver.Item2.Close(); // this will stop the receiver by exception
            }

            foreach (var receiver in _discoveryReceiver)
            {
                if (!receiver.Item1.Join(1000))
                {
                    Log.FatalFormat("failed to terminate discovery thread {0}", receiver.Item1);
                    receiver.Item1.Abort();
                }
            }

            _discoveryReceiver.Clear();
            _instance = null;
        }

        static IPAddress[] GetIpAddressesToBind()
        {
            var addresses = new List<IPAddress>();

            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                var properties = adapter.GetIPProperties();

                if (!properties.MulticastAddresses.Any() || !adapter.SupportsMulticast || (OperationalStatus.Up != adapter.OperationalStatus))
                {
                    continue;
                }

                var ipv4AddrInfo = adapter.GetIPProperties().GetIPv4Properties();

                if (ipv4AddrInfo == null)
                {
                    continue;
                }

                var iface = properties.UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Select(i => i.Address).FirstOrDefault();

                if (iface == null)
                {
                    continue;
                }

                if( iface.Equals( IPAddress.Loopback ) )
                {
                    continue;
                }

                addresses.Add(iface);
            }

            addresses.Add(IPAddress.Loopback);

            return addresses.ToArray();
        }

        /// <summary>
        /// Runs for one socket until that socket is closed. remoteEP is overwritten by each Receive
        /// and handed to the handlers as the sender.
        /// </summary>
        void LocalDiscoveryReceiver(object socket)
        {
            var localDiscoverySocket = (UdpClient) socket;
            var remoteEP = new IPEndPoint(IPAddress.Any, 0);

            // local discovery receiver thread
            // an exception is raised when socket is being closed
            for (;;)
            {
                try
                {
                    var localSocket = localDiscoverySocket.Client;
                    if (localSocket == null)
                    {
                        break; // exit on socket destruction
                    }

                    Log.DebugFormat("start reading discovery telegrams on {0}", localSocket.LocalEndPoint);
                    var rcvBytes = localDiscoverySocket.Receive(ref remoteEP);
                    // Only search requests go further. Search responses and the four listed
                    // service types are dropped silently, while any other telegram is logged with
                    // its raw bytes.
                    if (!SearchRequest.IsOfType(rcvBytes) && !SearchRequestExtended.IsOfType(rcvBytes))
                    {
                        if (!SearchResponse.IsOfType(rcvBytes) && !SearchResponseExtended.IsOfType(rcvBytes)) // responses are remote communication of other KnxIpProxies
                        {
                            ServiceTypeId serviceTypeId;
                            var expectedServiceTypes = new[] {ServiceTypeId.RoutingIndication, ServiceTypeId.SecureWrapper, ServiceTypeId.TimerNotify, ServiceTypeId.ReliableRoutingIndication};

                            if (!Header.TryGetServiceTypeId(rcvBytes, out serviceTypeId) || !expectedServiceTypes.Contains(serviceTypeId))
                            {
                                Log.InfoFormat("unexpected tel in discovery rcv from {0}: {1} - {2}", remoteEP, Header.TryGetServiceTypeIdAsString(rcvBytes), Utils.ByteArrayToString(rcvBytes, 0));
                            }
                        }

                        continue;
                    }

                    // The extended type is chosen whenever the plain check fails, because only the
                    // two request kinds get past the filter above.
                    SearchRequest searchRequest = SearchRequest.IsOfType(rcvBytes) ? new SearchRequest() : new SearchRequestExtended();
                    searchRequest.FromByteArray(rcvBytes);
                    Log.DebugFormat("{0} received from {1}", searchRequest, remoteEP);

                    // Copied once, as the last reference may unsubscribe on another thread.
                    var onSearchRequest = OnSearchRequest;
                    if (onSearchRequest != null)
                    {
                        // The reply callback sends through the socket that received the request,
                        // so the answer leaves from port 3671 on that interface's address.
                        onSearchRequest(remoteEP, searchRequest, (response, targetEndpoint) =>
                        {
                            localDiscoverySocket.Send((byte[]) response, response.TotalLength, targetEndpoint);
                        });
                    }
                    else
                    {
                        Log.WarnFormat("{0} cannot be processed as not handler registered", searchRequest);
                    }
                }
                catch (SocketException ex)
                {
                    // Interrupted means the socket was closed; other socket errors, such as a reset
                    // reported for a client that closed its port, are logged and the loop keeps
                    // receiving.
                    if( ex.SocketErrorCode == SocketError.Interrupted)
                    {
                        Log.DebugFormat("stopping local discovery receive thread by socket ex {0}", ex.Message);
                        break; // stop thread
                    }

                    Log.FatalFormat("exc in local discovery rcv thread: {0}", ex.Message);
                }
                catch (ObjectDisposedException)
                {
                    Log.DebugFormat("stopping local discovery receive thread by ObjectDisposedEx");
                    break; // stop thread
                }
            }
        }

        /// <summary>
        /// Creates the server on first use. The returned handle's constructor performs the AddRef
        /// that opens the sockets, so the caller releases them by disposing the handle.
        /// </summary>
        public static KnxIpDiscoveryServerRef GetRunningServerInstance()
        {
            if( _instance == null )
            {
                _instance = new KnxIpDiscoveryServer();
            }

            return new KnxIpDiscoveryServerRef( _instance );
        }
    }
}
