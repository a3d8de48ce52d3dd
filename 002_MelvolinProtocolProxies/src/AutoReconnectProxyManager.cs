using System;
using System.Collections.Generic;
using System.Linq;
using Melvolin.ManagedClient;
using Melvolin.ProtocolProxies.KnxIp.KnxIpMessages;
using Melvolin.ProtocolProxies.ProxyHandlers;
using Melvolin.ProtocolProxies.TcpUdpProxies;
using static Melvolin.ProtocolProxies.TcpUdpProxies.ProxiesConfiguration;

namespace Melvolin.ProtocolProxies
{
    /// <summary>
    /// This class manages an instance of an <see cref="AutoReconnectMelvolinClient" /> with some TCP and/or KNX/IP proxies being automatically
    /// closed on disconnect and reopened on reconnect of the MELVOLIN client.
    /// </summary>
    public class AutoReconnectProxyManager
    {
        /// <summary>
        /// Init the proxy manager with <see cref="AutoReconnectMelvolinClient" /> and the configurations for the proxies.
        /// </summary>
        /// <param name="autoReconnectMelvolinClient">Automatically reconnecting MELVOLIN client</param>
        /// <param name="proxyConfigurations">List of TCP proxy configurations to open after connection open</param>
        /// <param name="signalFatalError">Action to call on an unrecoverable exception during opening/closing of proxies. No proxies are started when the action
        /// is called and the caller (Exe) should exit soon-ish</param>
        /// <param name="logMessage">Action to report log messages</param>
        /// <param name="knxIpProxyMode">KNX/IP proxy mode configures if the KNX/IP proxy is disabled, should accept connections from the local machine only or
        /// should accept connections from all possible network interfaces.</param>
        /// <param name="exposeOnlyRemoteAccessKnxIpDevice">Only differences are <see cref="EtsClientHandler.DoExpose" />: expose only these KNX/IP
        /// devices meant for remote access (e.g. UPnP configured KNX/IP routers with maximum ETS access)</param>
        /// <exception cref="ArgumentException">Neither a TCP proxy configuration is given nor the KNX/IP proxy is enabled</exception>
        public AutoReconnectProxyManager(AutoReconnectMelvolinClient autoReconnectMelvolinClient, List<ProxyConfiguration> proxyConfigurations,
            Action signalFatalError, Action<string> logMessage,
            KnxIpProxyMode knxIpProxyMode = KnxIpProxyMode.None, bool exposeOnlyRemoteAccessKnxIpDevice = false)
        {
            // An empty or null TCP list is accepted only when the KNX/IP proxy is enabled, so the
            // manager always has something to open on connect.
            if (proxyConfigurations == null || proxyConfigurations.Count == 0)
            {
                if (knxIpProxyMode == KnxIpProxyMode.None)
                {
                    throw new ArgumentException("Either TCP proxy configuration must have at least one entry of the KNX/IP proxy must be enabled.");
                }
            }
            _autoReconnectMelvolinClient = autoReconnectMelvolinClient;
            _proxyConfigurations = proxyConfigurations;
            _signalFatalError = signalFatalError;
            _knxIpProxyMode = knxIpProxyMode;
            _exposeOnlyRemoteAccessKnxIpDevice = exposeOnlyRemoteAccessKnxIpDevice;
            _logMessage = logMessage;

            // Handlers are attached here and detached only in Close; until then every reconnect
            // rebuilds the proxies from the stored configurations.
            _autoReconnectMelvolinClient.ConnectionClosed += ConnectionClosed;
            _autoReconnectMelvolinClient.ConnectionOpened += ConnectionOpened;
            Log.InfoFormat(
                $"AutoReconnectProxyManager initialized with {_proxyConfigurations?.Count} TCP configs and KNX/IP mode {_knxIpProxyMode}");
        }

        internal bool TestModeWithLocalDeviceSupport { get; set; }

        internal EtsClientHandler EtsKnxIpProxy => _knxIpProxy;

        public int? KnxIpDevicesExposed => _knxIpProxy?.Devices.Count;

        public event Action<string> KnxIpConnectionOpened;
        public event Action<string> KnxIpConnectionClosed;

        private void ConnectionOpened(MelvolinClient melvolinClient)
        {
            Log.InfoFormat("MELVOLIN connection opened - starting TCP proxies");
            // A fresh list on every open; ConnectionClosed treats a null list as "never opened"
            // and returns early.
            _proxies = new List<TcpProxy>();
            try
            {
                // Each proxy is added to the list only after Start returns, so a proxy whose Start
                // throws is not disposed by ConnectionClosed.
                _proxyConfigurations?.ForEach(configuration => { var proxy = new TcpProxy(configuration, _logMessage, null); proxy.Start(melvolinClient, true, null); _proxies.Add(proxy); });
                if (_knxIpProxyMode != KnxIpProxyMode.None)
                {
                    // The dispatcher a => a() runs callbacks inline on the calling thread.
                    _knxIpProxy = new EtsClientHandler(melvolinClient, _logMessage, "RA - ", _exposeOnlyRemoteAccessKnxIpDevice,
                        a => a(),
                        new DynamicNotificationProxy(this), _knxIpProxyMode == KnxIpProxyMode.LocalMachine, true);
                    if (TestModeWithLocalDeviceSupport)
                    {
                        Log.InfoFormat("Test mode expose result: {0}",
                            _knxIpProxy.DoExposeWithoutContinuousDiscover(true).GetAwaiter().GetResult());
                    }
                    // Blocks the connection-opened callback until exposing finishes; an empty or
                    // null result means success, any other text is the failure reason.
                    var startResult = _knxIpProxy.DoExpose().GetAwaiter().GetResult();
                    if (string.IsNullOrEmpty(startResult))
                    {
                        _logMessage($"Started KNX/IP device proxy exposing {KnxIpDevicesExposed} devices.");
                    }
                    else
                    {
                        // Routed into the catch below, so an expose failure becomes a fatal error
                        // like any other start failure.
                        throw new Exception("starting KNX/IP device proxy failed - " + startResult);
                    }
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Failed to start proxy: {0}", e.Message);
                // The proxies already started are closed, so none is left running when the fatal
                // error is signalled.
                ConnectionClosed();
                _signalFatalError();
            }
        }

        /// <summary>
        /// Closes the <see cref="AutoReconnectMelvolinClient" /> connection and all proxies.
        /// </summary>
        public void Close()
        {
            // Unsubscribing before the final close keeps a concurrent reconnect from reopening
            // proxies after Close.
            _autoReconnectMelvolinClient.ConnectionClosed -= ConnectionClosed;
            _autoReconnectMelvolinClient.ConnectionOpened -= ConnectionOpened;
            ConnectionClosed();
        }

        private void ConnectionClosed()
        {
            // Nothing was ever opened, so there is nothing to dispose.
            if (_proxies == null)
            {
                return;
            }
            Log.InfoFormat("MELVOLIN connection closed - closing TCP proxies");
            // The KNX/IP proxy is disposed and cleared first so KnxIpDevicesExposed reports null
            // once closing starts.
            _knxIpProxy?.Dispose();
            _knxIpProxy = null;
            _proxies?.ForEach(p => p.Dispose());
            // The list is cleared, not nulled, so a later close call still passes the guard but
            // disposes nothing.
            _proxies?.Clear();
        }

        private static readonly IAnyLog Log = Logging.GetLogger(typeof(AutoReconnectProxyManager));
        private readonly AutoReconnectMelvolinClient _autoReconnectMelvolinClient;
        private readonly List<ProxyConfiguration> _proxyConfigurations;
        private readonly Action _signalFatalError;
        private readonly KnxIpProxyMode _knxIpProxyMode;
        private readonly bool _exposeOnlyRemoteAccessKnxIpDevice;
        private readonly Action<string> _logMessage;

        private List<TcpProxy> _proxies;
        private EtsClientHandler _knxIpProxy;

        /// <summary>
        /// KNX/IP proxy mode.
        /// </summary>
        public enum KnxIpProxyMode
        {
            None,
            LocalMachine,
            Lan
        }

        /// <summary>
        /// Guarded by _lock because KNX/IP sessions open and close on other threads.
        /// </summary>
        private List<ConnectionInfo> _openConnections = new List<ConnectionInfo>();
        private object _lock = new object();

        internal void RemoveOpenedProxy(string id)
        {
            ConnectionInfo connection;
            lock (_lock)
            {
                // For an unknown id FirstOrDefault yields a default struct whose Id is null;
                // Remove then does nothing.
                connection = _openConnections.FirstOrDefault(co => co.Id == id);
                _openConnections.Remove(connection);
            }

            // Skips the closed event for ids that were never recorded.
            if (!string.IsNullOrEmpty(connection.Id))
            {
                KnxIpConnectionClosed?.Invoke(connection.ToString());
            }
        }

        internal void AddOpenedConnection(string id, string type, string details)
        {
            ConnectionInfo connection;
            lock (_lock)
            {
                connection = new ConnectionInfo(id, type, details);
                _openConnections.Add(connection);
            }

            // The event is raised outside the lock so handlers cannot block other sessions being
            // recorded.
            KnxIpConnectionOpened?.Invoke(connection.ToString());
        }

        /// <summary>
        /// A value type, so a missing entry shows as a default instance with null fields rather
        /// than a null reference.
        /// </summary>
        private struct ConnectionInfo
        {
            public ConnectionInfo(string id, string type, string details)
            {
                Id = id;
                Type = type;
                Details = details;
            }
            public string Id { get; }
            public string Type { get; }
            public string Details { get; }

            public override string ToString()
            {
                return $"{Details} ({Type})";
            }
        }
    }

    /// <summary>
    /// Calls the parent through dynamic, so the methods bind at run time by name on whatever object
    /// is passed in, including internal ones.
    /// </summary>
    internal class DynamicNotificationProxy : IConnectionNotifications
    {
        private readonly dynamic _parent;

        public DynamicNotificationProxy(object parent)
        {
            _parent = parent;
        }
        public void RemoveOpenedConnection(string id)
        {
            _parent.RemoveOpenedProxy(id);
        }
        public void AddOpenedConnection(string id, string type, string details)
        {
            _parent.AddOpenedConnection(id, type, details);
        }
    }

    [Serializable]
    public struct KnxServer2LocalPort
    {
        public KnxServerId KnxServer;
        public uint LocalIpPort;

        public KnxServer2LocalPort(KnxServerId knxServer, uint localIpPort)
        {
            KnxServer = knxServer;
            LocalIpPort = localIpPort;
        }
    }

    [Serializable]
    public struct KnxServerId : IComparable
    {
        public MacAddress MacAddress;
        public uint ConfigIpPort;

        public KnxServerId(MacAddress address, uint configPort)
        {
            MacAddress = address;
            ConfigIpPort = configPort;
        }

        public int CompareTo(object obj)
        {
            // Null or a different type always sorts before this instance.
            if (obj == null || !(obj is KnxServerId)) return -1;
            KnxServerId other = (KnxServerId)obj;
            // Orders by configured port first, then by MAC address.
            if (ConfigIpPort != other.ConfigIpPort)
            {
                return ConfigIpPort.CompareTo(other.ConfigIpPort);
            }
            return MacAddress.CompareTo(other.MacAddress);
        }
    }
}
