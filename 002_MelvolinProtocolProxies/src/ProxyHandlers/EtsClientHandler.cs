/*
 * Exposes KNX/IP devices found by a KNX discovery as published proxies kept in a shared device
 * list. DoExpose creates a discovery, subscribes to its device-found and device-removed events and
 * runs it against the client and the list. Found devices pass an optional IP filter and an
 * endpoint duplicate check, then are added and published through the main-thread callback; removed
 * devices are unpublished and dropped when the list allows it. DoUnexpose unsubscribes from the
 * current and earlier discoveries, unpublishes every device, disposes the list and closes the
 * discovery. The Devices instance serves as the lock shared by the handlers, the snapshot property
 * and DoUnexpose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Melvolin.ManagedClient;
using Melvolin.ProtocolProxies.KnxIp;

namespace Melvolin.ProtocolProxies.ProxyHandlers
{
    public class EtsClientHandler : IDisposable, INotifyPropertyChanged
    {
        private static readonly IAnyLog Log = Logging.GetLogger(typeof(EtsClientHandler));
        private readonly System.Action<string> _addLineToConnectionLog;
        private readonly Action<System.Action> _callInMainThreadShowingWaitCursor;
        private readonly IConnectionNotifications _connectionNotifications;
        private readonly bool _exposeOnlyMelvolinTunnelingServer;
        private readonly MelvolinClient _melvolinClient;
        private KnxDiscovery _knxDiscovery;
        /// <summary>
        /// Discoveries replaced by repeated DoExpose calls, kept so DoUnexpose can unsubscribe from
        /// and dispose them as well.
        /// </summary>
        private readonly List<KnxDiscovery> _earlierKnxDiscoveries = new List<KnxDiscovery>();
        /// <summary>
        /// Read and changed only through Interlocked; ActiveKnxIpConnections casts it to int.
        /// </summary>
        private long _activeConnectionCount;

        public event PropertyChangedEventHandler PropertyChanged;

        public EtsClientHandler(MelvolinClient melvolinClient, 
            System.Action<string> addLineToConnectionLog, 
            string exposePrefix,
            bool exposeOnlyMelvolinTunnelingServer,
            Action<System.Action> callInMainThreadShowingWaitCursor,
            IConnectionNotifications connectionNotifications = null,
            bool exposeOnlyOnLocalhost = false, 
            bool enableOptimisticCommunication = true)
        {
            _melvolinClient = melvolinClient;
            _addLineToConnectionLog = addLineToConnectionLog;
            _exposeOnlyMelvolinTunnelingServer = exposeOnlyMelvolinTunnelingServer;
            _callInMainThreadShowingWaitCursor = callInMainThreadShowingWaitCursor;
            _connectionNotifications = connectionNotifications;
            // The callback lets the device list ask for a new search; the null-conditional makes
            // it do nothing before DoExpose and after DoUnexpose has cleared the discovery.
            Devices = new KnxIpDeviceList(addLineToConnectionLog, exposePrefix, new DynamicNotificationProxy(this), exposeOnlyOnLocalhost, () =>
            {
                _knxDiscovery?.TriggerSendSearchRequest();
            }, enableOptimisticCommunication);
            // Without a client the list's Connection is left unset.
            if (_melvolinClient != null)
            {
                Devices.Connection = _melvolinClient;
            }
        }

        public bool IsExposed { get; private set; }

        public KnxIpDeviceList Devices { get; }

        /// <summary>
        /// Copies the list to an array under the lock, so callers can enumerate while the event
        /// handlers change Devices.
        /// </summary>
        internal IEnumerable<KnxIpDevice> CurrentlyDiscoveredDevices
        {
            get
            {
                lock (Devices)
                {
                    return Devices.ToArray();
                }
            }
        }

        /// <summary>
        /// Blocks the caller until the asynchronous unexpose has finished.
        /// </summary>
        public void Dispose()
        {
            var disposeTask = DoUnexpose();
            disposeTask.ConfigureAwait(false);
            disposeTask.Wait();
        }

        /// <summary>
        /// Exposes once and, only on success, turns off continuous discovery; on failure the
        /// message is returned and the discovery is left as it is.
        /// </summary>
        internal async Task<string> DoExposeWithoutContinuousDiscover(bool supportDevicesWithLocalIpAddressForTestPurposes = false)
        {
            var exposeResult = await DoExpose(supportDevicesWithLocalIpAddressForTestPurposes);
            if (string.IsNullOrEmpty(exposeResult))
            {
                _knxDiscovery.DisableContinuousDiscovery();
            }

            return exposeResult;
        }

        public async Task<string> DoExpose() => await DoExpose(false);

        private async Task<string> DoExpose(bool supportDevicesWithLocalIpAddressForTestPurposes)
        {
            // Each call builds a fresh discovery instance and subscribes to it; DoUnexpose undoes
            // both. The one of an earlier call runs on beside it until DoUnexpose closes it too.
            if (_knxDiscovery != null)
            {
                _earlierKnxDiscoveries.Add(_knxDiscovery);
            }
            _knxDiscovery = new KnxDiscovery(_addLineToConnectionLog);
            _knxDiscovery.OnKnxIpDeviceFound += KnxDiscoveryOnOnKnxIpDeviceFound;
            _knxDiscovery.OnKnxIpDeviceRemoved += KnxDiscoveryOnOnKnxIpDeviceRemoved;
            _knxDiscovery.SupportDevicesWithLocalIpAddressForTestPurposes = supportDevicesWithLocalIpAddressForTestPurposes;
            // A null or empty result means success; any other text is an error message that is
            // logged and returned, and IsExposed keeps its previous value.
            var exposeResult = await _knxDiscovery.Run(_melvolinClient, Devices);
            if (string.IsNullOrEmpty(exposeResult))
            {
                IsExposed = true;
            }
            else
            {
                _addLineToConnectionLog(exposeResult);
            }

            return exposeResult;
        }

        /// <summary>
        /// With the filter on, only devices at the client's remote IP or at IPv4 loopback are
        /// accepted; every other device is ignored.
        /// </summary>
        private void KnxDiscoveryOnOnKnxIpDeviceFound(object sender, KnxDiscoveryEventArgs knxDiscoveryEventArgs)
        {
            if (_exposeOnlyMelvolinTunnelingServer &&
                !Equals(knxDiscoveryEventArgs.Device.IpAddress, _melvolinClient.RemoteIp) &&
                !Equals(knxDiscoveryEventArgs.Device.IpAddress, IPAddress.Loopback))
            {
                return;
            }
            lock (Devices)
            {
                // A device whose EndPointInfo is already in the list is not added a second time.
                if (Devices.Any(d => d.EndPointInfo == knxDiscoveryEventArgs.Device.EndPointInfo))
                {
                    return;
                }

                // If publishing throws, the device is removed again, so it does not stay in the
                // list unpublished.
                _callInMainThreadShowingWaitCursor(() =>
                {
                    Devices.Add(knxDiscoveryEventArgs.Device);
                    try
                    {
                        knxDiscoveryEventArgs.Device.SetPublishState(true);
                    }
                    catch (System.Exception e)
                    {
                        Log.ErrorFormat("failed to publish device {0} due to error: {1}", knxDiscoveryEventArgs.Device, e);
                        Devices.Remove(knxDiscoveryEventArgs.Device);
                    }
                });
            }
        }

        private void KnxDiscoveryOnOnKnxIpDeviceRemoved(object sender, KnxDiscoveryEventArgs knxDiscoveryEventArgs)
        {
            lock (Devices)
            {
                // The list decides whether removal is allowed; otherwise the device stays and only
                // an info line is logged.
                if (Devices.ShallDeviceBeRemoved(knxDiscoveryEventArgs.Device))
                {
                    _callInMainThreadShowingWaitCursor(() =>
                    {
                        try
                        {
                            knxDiscoveryEventArgs.Device.SetPublishState(false);
                            Devices.Remove(knxDiscoveryEventArgs.Device);
                        }
                        catch (System.Exception e)
                        {
                            Log.ErrorFormat("problem removing device {0} due to error: {1}", knxDiscoveryEventArgs.Device, e);
                        }
                        finally
                        {
                            Devices.Remove(knxDiscoveryEventArgs.Device);
                        }
                    });
                }
                else
                {
                    Log.InfoFormat("not removing device {0} as at least one melvolinClient is active", knxDiscoveryEventArgs.Device);
                }
            }
        }

        /// <summary>
        /// Does nothing when never exposed or already unexposed. Event handlers are detached first,
        /// so no discovery event adds or removes devices during teardown. The device list is copied
        /// under the lock and unpublished outside it. Each failure is logged and the loop goes on,
        /// so one bad device does not keep the others published.
        /// </summary>
        internal async Task DoUnexpose()
        {
            if (_knxDiscovery == null)
            {
                return;
            }

            _knxDiscovery.OnKnxIpDeviceFound -= KnxDiscoveryOnOnKnxIpDeviceFound;
            _knxDiscovery.OnKnxIpDeviceRemoved -= KnxDiscoveryOnOnKnxIpDeviceRemoved;
            foreach (var earlier in _earlierKnxDiscoveries)
            {
                earlier.OnKnxIpDeviceFound -= KnxDiscoveryOnOnKnxIpDeviceFound;
                earlier.OnKnxIpDeviceRemoved -= KnxDiscoveryOnOnKnxIpDeviceRemoved;
            }
            List<KnxIpDevice> allDevices;
            lock (Devices)
            {
                allDevices = new List<KnxIpDevice>(Devices);
            }
            foreach (var device in allDevices)
            {
                try
                {
                    device.SetPublishState(false);
                }
                catch (System.Exception e)
                {
                    Log.ErrorFormat("error unpublishing KNX/IP device {0}: {1}", device, e.Message);
                }
            }
            lock (Devices)
            {
                Devices.Dispose();
            }

            // The current discovery is closed asynchronously before it is disposed; after that the
            // earlier ones are disposed and the list of them is emptied, so a later DoExpose
            // starts clean.
            await _knxDiscovery.CloseAsync().ConfigureAwait(false);
            _knxDiscovery.Dispose();
            _knxDiscovery = null;
            _earlierKnxDiscoveries.ForEach(d => d.Dispose());
            _earlierKnxDiscoveries.Clear();
            IsExposed = false;
        }

        public int ActiveKnxIpConnections => (int)Interlocked.Read(ref _activeConnectionCount);

        /// <summary>
        /// Decrements the counter that AddOpenedConnection increments, forwards the id to the
        /// optional notifications and raises a change for ActiveKnxIpConnections.
        /// </summary>
        internal void RemoveOpenedProxy(string id)
        {
            Interlocked.Decrement(ref _activeConnectionCount);
            _connectionNotifications?.RemoveOpenedConnection(id);
            OnPropertyChanged(nameof(ActiveKnxIpConnections));
        }

        internal void AddOpenedConnection(string id, string type, string details)
        {
            Interlocked.Increment(ref _activeConnectionCount);
            _connectionNotifications?.AddOpenedConnection(id, type, details);
            OnPropertyChanged(nameof(ActiveKnxIpConnections));
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
