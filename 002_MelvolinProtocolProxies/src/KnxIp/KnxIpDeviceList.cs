/*
 * Keeps the list of discovered KNX IP devices and, for each device, at most one KnxIpProxy that
 * publishes it on this host. SetProxyState opens or closes that proxy, writes the proxy's local
 * endpoint into the device and logs the change, and the query methods read the active proxy list.
 * Connection must be set before a proxy is opened, because each new proxy is built from it.
 * Dispose closes every proxy but leaves the device fields as they are.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using Melvolin.ManagedClient;

namespace Melvolin.ProtocolProxies.KnxIp
{
    [Serializable]
    public class KnxIpDeviceList : ObservableCollection<KnxIpDevice>, IProxyManagement, IDisposable
    {
        readonly Action<string> _addLineToConnectionLog;
        readonly IConnectionNotifications _connectionNotifications;
        readonly bool _exposeOnlyOnLocalhost;
        readonly string _exposePrefix;
        readonly Action _onConnectionClosed;
        readonly bool _enableOptimisticCommunication;

        /// <summary>
        /// Holds one entry per published device. A proxy is added only after Publish has returned,
        /// so lookups here never find a proxy that failed to publish.
        /// </summary>
        List<KnxIpProxy> _activeProxies = new List<KnxIpProxy>();

        internal KnxIpDeviceList(Action<string> addLineToConnectionLog, string exposePrefix, IConnectionNotifications connectionNotifications, bool exposeOnlyOnLocalhost, Action onConnectionClosed, bool enableOptimisticCommunication)
        {
            _addLineToConnectionLog = addLineToConnectionLog;
            _exposePrefix = exposePrefix;
            _connectionNotifications = connectionNotifications;
            _exposeOnlyOnLocalhost = exposeOnlyOnLocalhost;
            _onConnectionClosed = onConnectionClosed;
            _enableOptimisticCommunication = enableOptimisticCommunication;
        }

        internal MelvolinClient Connection { get; set; }

        public void Dispose()
        {
            _activeProxies.ForEach(proxy => proxy.Dispose());
            _activeProxies.Clear();
        }

        public bool GetProxyState(KnxIpDevice device)
        {
            return _activeProxies.Any(p => p.Device == device);
        }

        public void SetProxyState(KnxIpDevice device, bool publish)
        {
            var activeProxy = _activeProxies.FirstOrDefault(p => p.Device == device);
            var isActive = activeProxy != null;

            // Asking for the state a device already has does nothing, so repeated calls neither
            // open a second proxy nor log the change twice.
            if (isActive == publish)
            {
                return;
            }

            if (isActive)
            {
                // The proxy leaves the list before it is disposed, so lookups stop finding it
                // first.
                _activeProxies.Remove(activeProxy);
                device.ProxyIpAddress = null;
                device.ProxyIpPort = null;
                device.Info = string.Empty;
                _addLineToConnectionLog(string.Format(Resources.ClosedKnxProxy, device.Name, device.IpAddress, device.IndividualAddress));
                activeProxy.Dispose();
            }
            else
            {
                // The proxy constructor may set device.UsesOptimizedKnx, which is why the
                // optimized suffix is checked only after this line.
                activeProxy = new KnxIpProxy(Connection, device, _exposePrefix, _connectionNotifications, _exposeOnlyOnLocalhost, _onConnectionClosed, _enableOptimisticCommunication);
                // If Publish throws, the exception leaves this method before the proxy is added,
                // and the device fields are not touched.
                activeProxy.Publish();
                device.ProxyIpAddress = activeProxy.LocalEndPoint.Address;
                device.ProxyIpPort = (ushort)activeProxy.LocalEndPoint.Port;
                device.Info = string.Format("Published on {0}", activeProxy.LocalEndPoint);

                var logLine = string.Format(Resources.OpenedKnxProxyFromLocalEndpoint, device.Name, device.IpAddress, device.IndividualAddress, activeProxy.LocalEndPoint);

                if (device.UsesOptimizedKnx)
                {
                    logLine += " (" + Resources.OptimizedKnx + ")";
                }

                _addLineToConnectionLog(logLine);

                _activeProxies.Add(activeProxy);
            }
        }

        public IPEndPoint GetLocalProxyEndpoint(KnxIpDevice device)
        {
            // Yields null for a device with no active proxy.
            var proxy = _activeProxies.FirstOrDefault(p => p.Device.Equals(device));
            return proxy == null ? null : proxy.LocalEndPoint;
        }

        /// <summary>
        /// Yields false when the device is not in this list, or when its proxy has an open client
        /// connection. A listed device with no proxy, or with an idle proxy, yields true.
        /// </summary>
        internal bool ShallDeviceBeRemoved(KnxIpDevice device)
        {
            if (!Contains(device))
            {
                return false;
            }

            var proxy = _activeProxies.FirstOrDefault(p => p.Device.Equals(device));
            if (proxy != null && proxy.IsConnectionOpened)
            {
                return false;
            }

            return true;
        }
    }
}
