/*
 * Publishes one remote KNX IP device on this host. A local UDP KnxIpConnection forwards traffic
 * over the MelvolinClient connection, and for TCP-capable devices a TCP acceptor listens on the
 * same port number. Discovery search requests are answered with the device's stored response,
 * rewritten to point at the local endpoint. Callers construct the proxy, call Publish once and
 * then Dispose it. All connection objects share _activeConnections, whose count gives
 * IsConnectionOpened. TCP connections are tracked under _lock because they are added on the
 * acceptor thread and removed from their close callback.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Melvolin.ManagedClient;
using Melvolin.ProtocolProxies.KnxIp.KnxIpMessages;

namespace Melvolin.ProtocolProxies.KnxIp
{
    // specification is available for download at KNX.org #07_03_08 Core v1.1.pdf
    // tunnelling processes is found in 03_08_04 Tunnelling v1.1.pdf

    /// <summary>
    /// This class implements a generic (forward) server-side proxy for a KNXnet/IP device as defined in 
    /// "KNXnet/IP specification for TP (KNX AC_1901)" an every KNX IP interface.
    /// </summary>
    internal class KnxIpProxy : IDisposable
    {
        /// <summary>
        /// The port search in Publish stops once the candidate reaches this value plus 1000, that
        /// is at 36000.
        /// </summary>
        static readonly ushort _publishStartLocalPort = 35000;
        static readonly IAnyLog Log = Logging.GetLogger(typeof (KnxIpProxy));
        readonly ActiveKnxConnections _activeConnections = new ActiveKnxConnections();
        readonly List<KnxIpConnection> _activeKnxIpTcpConnections = new List<KnxIpConnection>();
        readonly IConnectionNotifications _connectionNotifications;
        readonly MelvolinClient _currentCon;
        readonly bool _exposeOnlyOnLocalhost;
        readonly string _exposePrefix;
        readonly Action _onConnectionClosed;
        readonly bool _performOptimisticCommunication;

        KnxIpDiscoveryServer.KnxIpDiscoveryServerRef _discoveryServer;
        KnxIpConnection _localKnxIpConnection;

        KnxIpTcpServer _localTcpAcceptor;

        readonly object _lock = new object();

        public KnxIpProxy(MelvolinClient currentCon, KnxIpDevice device, string exposePrefix, IConnectionNotifications connectionNotifications, bool exposeOnlyOnLocalhost, Action onConnectionClosed, bool enableOptimisticCommunication)
        {
            _currentCon = currentCon;
            Device = device;
            _exposePrefix = exposePrefix;
            _connectionNotifications = connectionNotifications;
            _exposeOnlyOnLocalhost = exposeOnlyOnLocalhost;
            _onConnectionClosed = onConnectionClosed;

            // Optimistic mode needs both the caller's flag and the KnxIpLocalAck capability of the
            // connection. When it is chosen, the shared device is marked as using optimized KNX,
            // and nothing here clears that mark.
            if (enableOptimisticCommunication && _currentCon.ServiceCapabilities.Contains(ServiceCapability.KnxIpLocalAck))
            {
                Device.UsesOptimizedKnx = true;
                _performOptimisticCommunication = true;
            }
        }

        public KnxIpDevice Device { get; }

        /// <summary>
        /// Valid only between Publish and Dispose. Outside that window the UDP connection is null
        /// and reading this property throws.
        /// </summary>
        public IPEndPoint LocalEndPoint => _localKnxIpConnection.LocalEndPoint;

        public bool IsConnectionOpened => _activeConnections.Count > 0;

        /// <summary>
        /// Tears down in order of inflow. The discovery handle goes first so no more responses
        /// advertise this proxy, then the TCP acceptor so no new clients arrive, then the UDP
        /// connection, then the open TCP connections. Fields are nulled, so a second call only
        /// finds an empty TCP list.
        /// </summary>
        public void Dispose()
        {
            if (_discoveryServer != null)
            {
                _discoveryServer.Dispose();
                _discoveryServer = null;
            }

            if (_localTcpAcceptor != null)
            {
                _localTcpAcceptor.Dispose();
                _localTcpAcceptor = null;
            }

            if (_localKnxIpConnection != null)
            {
                _localKnxIpConnection.Dispose();
                _localKnxIpConnection = null;
            }

            var tcpConnections = new KnxIpConnection[0];
            lock (_lock)
            {
                if (_activeKnxIpTcpConnections != null)
                {
                    tcpConnections = _activeKnxIpTcpConnections.ToArray(); // create copy as KnxIpConnections will be removed from the main list during TcpClient.Dispose()
                    _activeKnxIpTcpConnections.Clear();
                }
            }

            // A failure to close one connection is logged, so the remaining connections still get
            // disposed.
            foreach (var con in tcpConnections)
            {
                try
                {
                    con.Dispose();
                }
                catch (Exception ex)
                {
                    Log.FatalFormat("failed to close TcpClient {0}: {1}", con, ex);
                }
            }
        }

        public void Publish()
        {
            if (_localKnxIpConnection != null)
            {
                throw new InvalidOperationException(string.Format("trying to publish already published proxy for device {0}", Device));
            }

            // optimization, to minimize ports for TCP
            var serverId = new KnxServerId(Device.MacAddress, Device.KnxIpPort);

            // The port map is kept per service id and keyed by the device's MAC address and KNX IP
            // port, so a device published again under the same service gets its earlier port. A
            // result of 0 means no entry. Then the port after the highest used one is tried, for
            // example 35005 when 35004 is the highest.
            var map = MacAddressIpPortMapper.GetMap(new ServiceId(_currentCon.ServiceId.ToString(), true));

            var port = map.TryGetValue(serverId);

            if (port == 0)
            {
                port = map.MaxUsedPort + 1;
            }

            var udpPort = (ushort) port;

            // bind to next free udp port
            // this makes sure that receiving UDP frames are on the right channel
            while (_localKnxIpConnection == null && udpPort < _publishStartLocalPort + 1000)
            {
                try
                {
                    _localKnxIpConnection = new KnxIpConnection(_activeConnections, _performOptimisticCommunication, new IPEndPoint(GetIpAddressToBind(), udpPort), Protocol.Udp, _connectionNotifications, Device, CreateFriendlyName, _currentCon);
                }
                catch (SocketException)
                {
                    udpPort++;
                }
            }

            if (_localKnxIpConnection == null)
            {
                throw new MelvolinProxyException("Could not create local UDP socket!");
            }

            Log.InfoFormat("started KnxIpProxy for {0}, prefix {1}, optimistic={2} on {3}", Device, _exposePrefix, _performOptimisticCommunication, _localKnxIpConnection.LocalEndPoint);

            // The port actually bound is stored, which may differ from the mapped one if that port
            // was busy.
            map.AddOrUpdate(serverId, udpPort);

            // The handle keeps the shared discovery sockets open until Dispose releases it. Until
            // then, every search request received on any interface reaches
            // DiscoveryServerOnOnSearchRequest.
            _discoveryServer = KnxIpDiscoveryServer.GetRunningServerInstance();
            _discoveryServer.OnSearchRequest += DiscoveryServerOnOnSearchRequest;

            _localKnxIpConnection.Start();

            if (Device.SupportsTcp)
            {
                // The TCP acceptor listens on the same address and port number as the UDP socket,
                // and this callback runs on the acceptor thread for each client.
                _localTcpAcceptor = new KnxIpTcpServer(new IPEndPoint(GetIpAddressToBind(), udpPort), tcpClient =>
                {
                    var con = new KnxIpConnection(_activeConnections, _performOptimisticCommunication, tcpClient, _connectionNotifications, Device, CreateFriendlyName, _currentCon);
                    con.OnConnectionClosed += KnxIpConnectionClosed;
                    // Listed before it starts, so a close right after the start finds it there.
                    lock (_lock)
                    {
                        _activeKnxIpTcpConnections.Add(con);
                    }
                    con.Start();
                });
            }
        }

        /// <summary>
        /// With _exposeOnlyOnLocalhost set, both sockets bind to loopback only; otherwise they bind
        /// to the address LocalIpAddressHelper returns.
        /// </summary>
        IPAddress GetIpAddressToBind()
        {
            if (_exposeOnlyOnLocalhost)
            {
                return IPAddress.Parse("127.0.0.1");
            }

            return LocalIpAddressHelper.GetLanIpAddress();
        }

        /// <summary>
        /// Prepends the prefix and cuts the result to 30 characters. A 5-character prefix plus a
        /// 28-character name gives 33 characters, of which the first 30 are kept.
        /// </summary>
        string CreateFriendlyName(string name)
        {
            name = _exposePrefix + name;

            if (name.Length > 30)
            {
                name = name.Substring(0, 30);
            }

            return name;
        }

        /// <summary>
        /// Runs on a discovery receive thread. In localhost-only mode, requests from non-local
        /// senders are dropped. An extended request is answered only with the stored extended
        /// response, and a plain request only with the plain one. If that response has not been
        /// received yet, nothing is sent.
        /// </summary>
        void DiscoveryServerOnOnSearchRequest(IPEndPoint sender, SearchRequest searchRequest, Action<SearchResponse, IPEndPoint> sendResponse)
        {
            if (_exposeOnlyOnLocalhost && !LocalIpAddressHelper.IsLocalIp(sender.Address))
            {
                Log.InfoFormat("{0} is ignored ({1} AND {2})", searchRequest, _exposeOnlyOnLocalhost, !LocalIpAddressHelper.IsLocalIp(sender.Address));
                return;
            }

            SearchResponse response = null;

            if (searchRequest is SearchRequestExtended)
            {
                response = Device.OriginalResponseExtended;

                if (response != null)
                {
                    // Cloned so that the endpoint and name rewritten below don't change the
                    // response stored on the device, which is reused for every request.
                    response = (SearchResponse) response.Clone();
                }
                else
                {
                    Log.DebugFormat("{0} is ignored as no SearchRequestExtended response yet received", searchRequest);
                }
            }
            else
            {
                response = Device.OriginalResponse;

                if (response != null)
                {
                    response = (SearchResponse) response.Clone();
                }
                else
                {
                    Log.DebugFormat("{0} is ignored as no SearchRequest response yet received", searchRequest);
                }
            }

            // Read once into a local, since Dispose may null the field on another thread.
            var localConnection = _localKnxIpConnection;

            if (response == null || localConnection == null)
            {
                return;
            }


            // The reply advertises this proxy's UDP endpoint instead of the device's own address,
            // so clients connect through the proxy.
            response.Hpai.IpAddress = localConnection.LocalEndPoint.Address;
            response.Hpai.Port = (ushort) localConnection.LocalEndPoint.Port;
            response.DeviceInfo.DeviceFriendlyName = CreateFriendlyName(response.DeviceInfo.DeviceFriendlyName);
            Log.DebugFormat("sending {2} discovery response to {0} : {1}", sender, response, response is SearchResponseExtended ? " extended" : string.Empty);
            sendResponse(response, sender);
        }

        /// <summary>
        /// Close callback of a TCP connection. It removes the connection under the lock, disposes
        /// it and then notifies the owner through _onConnectionClosed.
        /// </summary>
        void KnxIpConnectionClosed(KnxIpConnection knxIpConnection)
        {
            Log.DebugFormat("closing KNX/IP connection {0}", knxIpConnection);
            lock (_lock)
            {
                _activeKnxIpTcpConnections.Remove(knxIpConnection);
            }

            knxIpConnection.Dispose();
            _onConnectionClosed?.Invoke();
        }
    }
}
