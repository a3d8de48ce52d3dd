using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Melvolin.ManagedClient;
using Melvolin.ManagedClient.Internal;
using Melvolin.ProtocolProxies.KnxIp.KnxIpMessages;

namespace Melvolin.ProtocolProxies.KnxIp
{
    internal class KnxDiscovery: IDisposable
    {
        private static readonly IAnyLog Log = Logging.GetLogger(typeof(KnxDiscovery));
        /// <summary>
        /// One cycle sets the timer period (60000 ms), the staleness limit in
        /// CheckForRemovedDevices (three cycles, 180 seconds) and the throttle window in
        /// TriggerSendSearchRequest.
        /// </summary>
        private static readonly TimeSpan _remoteDiscoveryCycle = TimeSpan.FromSeconds(60);
        private readonly Action<string> _addLineToConnectionLog;
        private readonly List<KnxIpDevice> _knxDevices = new List<KnxIpDevice>();
        private readonly object _udpServerLock = new object();
        /// <summary>
        /// Extended responses whose MAC matches no known device yet; at most one is kept per MAC
        /// and handed to the device built later from the plain response.
        /// </summary>
        private readonly List<SearchResponseExtended> _unassignedExtendedResponses = new List<SearchResponseExtended>();
        /// <summary>
        /// Volatile so that the timer callback's finally block, running on a pool thread, sees a
        /// Dispose from another thread and stops re-arming.
        /// </summary>
        private volatile bool _isDisposed;
        /// <summary>
        /// last sent discovery request
        /// </summary>
        private DateTime _lastDiscoveryRequestSent;
        /// <summary>
        /// Proxy Management object
        /// </summary>
        private IProxyManagement _proxyManagement;
        /// <summary>
        /// local address of CCMS
        /// </summary>
        private IPAddress _remoteIp;
        /// <summary>
        /// Timer for background issueing of discovery telegrams
        /// </summary>
        private Timer _timer;

        /// <summary>
        /// UdpServer for sending and receiving Search requests on multicast address
        /// </summary>
        private UdpServer _udpServer;

        public KnxDiscovery(Action<string> addLineToConnectionLog)
        {
            _addLineToConnectionLog = addLineToConnectionLog;
            _isDisposed = false;
        }

        public bool SupportDevicesWithLocalIpAddressForTestPurposes { get; set; }

        public void Dispose()
        {
            _isDisposed = true;
            FreeResources();
        }

        /// <summary>
        /// Returns null on success, or a localized message when the multicast server cannot start.
        /// FreeResources runs first, so a repeated Run replaces the previous timer and server.
        /// </summary>
        public async Task<string> Run(MelvolinClient melvolinClient, IProxyManagement proxyManagement)
        {
            FreeResources();

            _proxyManagement = proxyManagement;

            lock (_udpServerLock)
            {
                _udpServer = new UdpServer(melvolinClient);

            }
            // The handler is attached before any search goes out, so replies to the initial round
            // are received.
            _udpServer.DataReceived += UdpServerDataReceived;

            _remoteIp = melvolinClient.RemoteIp;
            // Binds to the KNXnet/IP multicast group with local port 0; whatever port is chosen is
            // later written into each request's HPAI, so devices reply to it.
            if (await _udpServer.Start(IPAddress.Parse(@"224.0.23.12"), 0, false, true).GetAsyncBoolResult())
            {
                await SendSearchRequests();

                Log.InfoFormat("KNXIP Discovery UDP server running on {0}:{1}, sent out initial SEARCH_REQUEST + EXTENDED",
                    _udpServer.LocalAddress, _udpServer.LocalPort);

                // The callback first stops the timer so a slow send cannot overlap the next tick,
                // then re-arms it in finally unless disposed; due time and period are both one
                // cycle.
                _timer = new Timer(async state =>
                {
                    try
                    {
                        _timer?.Change(Timeout.Infinite, Timeout.Infinite);
                        CheckForRemovedDevices();
                        await SendSearchRequests();
                    }
                    catch (Exception ex)
                    {
                        Log.FatalFormat("exception in remote discovery timer: {0}", ex);
                    }
                    finally
                    {
                        if (!_isDisposed)
                            _timer?.Change((int) _remoteDiscoveryCycle.TotalMilliseconds,
                                (int) _remoteDiscoveryCycle.TotalMilliseconds);
                    }
                }, null, (int) _remoteDiscoveryCycle.TotalMilliseconds, (int) _remoteDiscoveryCycle.TotalMilliseconds);

            }
            else
            {
                Log.FatalFormat("failed to open UDP server for KNX discovery on Service {0}",
                    melvolinClient.ServiceId.ShortId);
                return string.Format(Resources.MsgFailedToStartKnxIpDiscovery, melvolinClient.ServiceId.ShortId);
            }

            return null;
        }

        /// <summary>
        /// Acts only when the last search went out less than 55 seconds ago, that is, while the
        /// regular tick is still more than 5 seconds away, and pulls the next tick forward to 3
        /// seconds. Example: last send 20 s ago, 20 &lt; 55, so the timer fires in 3 s; at 57 s
        /// nothing changes. The callback restores the 60-second period.
        /// </summary>
        public void TriggerSendSearchRequest()
        {
            if (_isDisposed)
                return;

            if (DateTime.UtcNow - _lastDiscoveryRequestSent < _remoteDiscoveryCycle - TimeSpan.FromSeconds(5))
            {
                Log.DebugFormat("Triggering sending search request");
                _timer?.Change(TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));
            }
        }

        public void DisableContinuousDiscovery()
        {
            // Stops the timer without disposing it; a later TriggerSendSearchRequest can re-arm
            // it, after which the callback restores the regular period.
            _timer?.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Collects stale devices under the lock, then removes each one separately, so the removal
        /// event handlers run outside the lock.
        /// </summary>
        private void CheckForRemovedDevices()
        {
            var removed = new List<KnxIpDevice>();
            lock (_knxDevices)
            {
                foreach (var device in _knxDevices)
                {
                    // Stale means no response for three cycles: with 60 seconds, a device last
                    // seen 181 seconds ago is removed, while one seen 179 seconds ago stays.
                    if (device.LatestDiscoveryResponse < DateTime.UtcNow - (_remoteDiscoveryCycle + _remoteDiscoveryCycle + _remoteDiscoveryCycle))
                    {
                        removed.Add(device);
                    }
                }
            }

            removed.ForEach(d =>
            {
                lock (_knxDevices)
                {
                    _knxDevices.Remove(d);
                }
                // Removal is raised only for devices that OnKnxIpDeviceFound would have raised,
                // those with tunnelling or device management version above 1.
                if (OnKnxIpDeviceRemoved != null)
                    if (d.SupportsKnxIpDevMgmtV2 || d.SupportsTunneling)
                    {
                        Log.DebugFormat("removing device {0}", d);
                        OnKnxIpDeviceRemoved?.Invoke(this, new KnxDiscoveryEventArgs(d));
                    }
            });
        }

        /// <summary>
        /// Copies the server reference under the lock, because FreeResources may null it from
        /// another thread.
        /// </summary>
        private async Task SendSearchRequests()
        {
            UdpServer server;
            lock (_udpServerLock)
            {
                server = _udpServer;
            }
            // When the server is missing or not connected nothing is sent, yet the timestamp below
            // is still updated, which also affects TriggerSendSearchRequest's window.
            if (server != null && server.IsConnected)
            {
                // search request - host protocol ipv4-udp
                var request = new SearchRequest();
                // The HPAI tells devices where to reply: the client's remote IP and this server's
                // local port.
                request.Hpai.IpAddress = _remoteIp;
                request.Hpai.Port = server.LocalPort;
                await server.SendToAsync(new IPEndPoint(IPAddress.Parse(@"224.0.23.12"), 3671), (byte[])request);

                // search request extended - host protocol ipv4-udp
                var requestExtended = new SearchRequestExtended();
                requestExtended.Hpai.IpAddress = _remoteIp;
                requestExtended.Hpai.Port = server.LocalPort;
                await server.SendToAsync(new IPEndPoint(IPAddress.Parse(@"224.0.23.12"), 3671), (byte[])requestExtended);

                Log.DebugFormat("sent out SEARCH_REQUEST + EXTENDED from {0}:{1}", _remoteIp, server.LocalPort);

            }
            _lastDiscoveryRequestSent = DateTime.UtcNow;
        }

        #region events
        public delegate void KnxIpDeviceHandler(object sender, KnxDiscoveryEventArgs e);
        public event KnxIpDeviceHandler OnKnxIpDeviceFound;
        public event KnxIpDeviceHandler OnKnxIpDeviceRemoved;
        #endregion

        #region KNXIP discovery

        /// <summary>
        /// Runs on the server's receive path; _knxDevices, which the timer also changes, is read
        /// and changed under its lock.
        /// </summary>
        private void UdpServerDataReceived(UdpServer server, IPEndPoint remoteIpEndPoint, byte[] data)
        {
            if (remoteIpEndPoint == null)
                return;

            // Replies from a local interface address are ignored unless the test property is set.
            if (!SupportDevicesWithLocalIpAddressForTestPurposes && LocalIpAddressHelper.IsLocalAddress(remoteIpEndPoint.Address))
                return; // do not support device which has a local IP address

            // Search response
            if (SearchResponse.IsOfType(data))
            {
                var response = new SearchResponse();
                response.FromByteArray(data);
                Log.DebugFormat("KNXIP Discovery received SEARCH_RESPONSE {0}", response);
                KnxIpDevice device;
                lock (_knxDevices)
                {
                    // A device is identified by MAC and individual address together, so the same
                    // MAC with a new individual address yields a second device.
                    device = _knxDevices.FirstOrDefault(d => d.MacAddress.Equals(response.DeviceInfo.MacAddress)
                                                            && d.IndividualAddress.Address == response.DeviceInfo.IndividualAddress.Address);
                }
                if (device == null)
                {
                    // Name gets a leading "* " in programming mode. The HPAI address and port are
                    // used unless missing, the any address or zero, in which case the UDP sender's
                    // address and port are taken. Core version above 1 marks TCP support.
                    device = new KnxIpDevice(_proxyManagement, response)
                    {
                        Name = (response.DeviceInfo.Status.HasFlag(DeviceStatus.ProgMode) ? "* " : string.Empty) + response.DeviceInfo.DeviceFriendlyName,
                        IndividualAddress = response.DeviceInfo.IndividualAddress,
                        IpAddress = response.Hpai != null && !IPAddress.Any.Equals(response.Hpai.IpAddress)
                            ? response.Hpai.IpAddress
                            : remoteIpEndPoint.Address,
                        KnxIpPort = (uint)(response.Hpai != null && response.Hpai.Port != 0
                            ? response.Hpai.Port
                            : remoteIpEndPoint.Port),
                        MacAddress = response.DeviceInfo.MacAddress,
                        SupportsTunneling = response.SupportedServiceFamilies.Any(s => s.Family == ServiceFamily.Tunneling),
                        SupportsKnxIpDevMgmtV2 = response.SupportedServiceFamilies.Any(s => s.Family == ServiceFamily.IpDevMgmt && s.Version > 1),
                        SupportsTcp = response.SupportedServiceFamilies.Any(s => s.Family == ServiceFamily.Core && s.Version > 1),
                        OriginalResponse = response
                    };

                    // Adopts an extended response that arrived before this device existed, matched
                    // by MAC only, and removes it from the parked list.
                    var extResp = _unassignedExtendedResponses.FirstOrDefault(
                        r => r.DeviceInfo.MacAddress.Equals(response.DeviceInfo.MacAddress));
                    if (extResp != null)
                    {
                        Log.DebugFormat("UDP discovery - assign ext response {0} to device {1}", extResp, device);
                        _unassignedExtendedResponses.Remove(extResp);
                        device.OriginalResponseExtended = extResp;
                    }


                    lock (_knxDevices)
                    {
                        _knxDevices.Add(device);
                    }
                    if (OnKnxIpDeviceFound != null)
                    {
                        if (device.SupportsKnxIpDevMgmtV2 || device.SupportsTunneling) // add only devices with KNX-IP device management 2. or Tunneling
                        {
                            Log.DebugFormat("eventing device {0}", device);
                            OnKnxIpDeviceFound?.Invoke(this, new KnxDiscoveryEventArgs(device));
                        }
                    }
                }
                else
                    device.OriginalResponse = response;
            }

            // Search response extended
            else if (SearchResponseExtended.IsOfType(data))
            {
                var responseExtended = new SearchResponseExtended();
                responseExtended.FromByteArray(data);
                Log.DebugFormat("received SEARCH_RESPONSE_EXTENDED {0}", responseExtended);
                KnxIpDevice device;
                lock (_knxDevices)
                {
                    // Extended responses match by MAC alone; if several devices share the MAC, the
                    // first is updated.
                    device = _knxDevices.FirstOrDefault(d => d.MacAddress.Equals(responseExtended.DeviceInfo.MacAddress));
                }
                if (device != null)
                {
                    Log.DebugFormat("UDP discovery - applied ext response {0} to device {1}", responseExtended, device);
                    device.OriginalResponseExtended = responseExtended;
                }
                else
                {
                    var extResp = _unassignedExtendedResponses.FirstOrDefault(
                        r => r.DeviceInfo.MacAddress.Equals(responseExtended.DeviceInfo.MacAddress));
                    // Only the first parked response per MAC is kept; later ones for a
                    // still-unknown device are dropped.
                    if (extResp == null)
                    {
                        Log.DebugFormat("UDP discovery - save ext response {0} for later use", responseExtended);
                        _unassignedExtendedResponses.Add(responseExtended);
                    }
                }
            }
            else
            {
                // Other traffic is only logged: data with a valid KNXnet/IP header at info level
                // with its service type, anything else as an error.
                if (Header.IsValidHeader(data))
                {
                    Log.InfoFormat("UDP discovery - unexpected KNX-IP data {2} from {0}: {1}", remoteIpEndPoint, data.ByteArrayToString(0), Header.TryGetServiceTypeIdAsString(data));
                }
                else
                {
                    Log.ErrorFormat("UDP discovery - unexpected non-KNX-IP data from {0}: {1}", remoteIpEndPoint, data.ByteArrayToString(0));
                }
            }
        }
        #endregion

        /// <summary>
        /// Disposes the timer, then takes the server out under the lock, so SendSearchRequests
        /// calls starting afterwards find null and skip sending, and only then detaches the handler
        /// and disposes it.
        /// </summary>
        private void FreeResources()
        {
            _timer?.Dispose();
            _timer = null;

            UdpServer server;
            lock (_udpServerLock)
            {
                server = _udpServer;
                _udpServer = null;
            }
            if (server != null)
            {
                server.DataReceived -= UdpServerDataReceived;
                server.Dispose();
            }
        }

        /// <summary>
        /// Frees the same resources as Dispose but leaves _isDisposed false, so a timer started by
        /// a later Run keeps re-arming itself.
        /// </summary>
        public async Task CloseAsync()
        {
            FreeResources();
            await Task.CompletedTask;
        }
    }

    internal class KnxDiscoveryEventArgs : EventArgs
    {
        public KnxDiscoveryEventArgs(KnxIpDevice device)
        {
            Device = device;
        }

        public KnxIpDevice Device { get; }
    }
}
