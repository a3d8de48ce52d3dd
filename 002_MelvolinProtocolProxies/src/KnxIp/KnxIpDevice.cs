/*
 * Holds one KNX/IP device found by discovery: its endpoint, its capabilities and the search
 * response it sent. The device's proxy (publish) state comes from an injected IProxyManagement.
 * The constructor puts the response in one of two slots, depending on whether it is the extended
 * kind. Each store stamps LatestDiscoveryResponse with the UTC time under a shared lock. The proxy
 * address, proxy port and Info raise PropertyChanged so that bound views refresh. IsPublished and
 * SetPublishState both go to the proxy manager, so the device keeps no publish flag of its own.
 */
using System;
using System.Net;
using System.Xml.Serialization;
using Melvolin.ProtocolProxies.KnxIp.KnxIpMessages;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using Melvolin.ProtocolProxies.KnxIp;

namespace Melvolin.ProtocolProxies.KnxIp
{
    [Serializable]
    public class KnxIpDevice : INotifyPropertyChanged
    {
        string _info;

        /// <summary>
        /// Guards both response fields and LatestDiscoveryResponse, which the response setters
        /// update together.
        /// </summary>
        private object _lock = new object();

        bool _optimisticKnx;
        SearchResponse _originalResponse;
        SearchResponseExtended _originalResponseExtended;
        IPAddress _proxyIpAddress;
        ushort? _proxyIpPort;

        IProxyManagement _proxyManagement;

        /// <summary>
        /// Only one slot is filled per construction: an extended response leaves OriginalResponse
        /// null, and a plain one leaves OriginalResponseExtended null.
        /// </summary>
        internal KnxIpDevice(IProxyManagement proxyManagement, SearchResponse originalResponse)
        {
            LatestDiscoveryResponse = DateTime.UtcNow;

            _proxyManagement = proxyManagement;
            if (originalResponse is SearchResponseExtended)
            {
                OriginalResponseExtended = (SearchResponseExtended)originalResponse;
            }
            else
            {
                OriginalResponse = originalResponse;
            }
            _optimisticKnx = false;
        }

        public string Name { get; set; }

        internal bool SupportsTunneling { get; set; }

        internal bool SupportsKnxIpDevMgmtV2 { get; set; }

        internal MacAddress MacAddress { get; set; }

        public IPAddress IpAddress { get; set; }
        public uint KnxIpPort { get; set; }

        public IPAddress ProxyIpAddress
        {
            get { return _proxyIpAddress; }
            set
            {
                _proxyIpAddress = value;
                OnPropertyChanged("ProxyIpAddress");
            }
        }
        public ushort? ProxyIpPort
        {
            get { return _proxyIpPort; }
            set
            {
                _proxyIpPort = value;
                OnPropertyChanged("ProxyIpPort");
            }
        }

        internal string Info
        {
            get { return _info; }
            set
            {
                _info = value;
                OnPropertyChanged("Info");
            }
        }
        
        /// <summary>
        /// Starts false from the constructor; unlike the proxy properties, its setter raises no
        /// PropertyChanged.
        /// </summary>
        public bool UsesOptimizedKnx { get { return _optimisticKnx; } set { _optimisticKnx = value; } }

        /// <summary>
        /// Asked of the proxy manager on every read, so a change in publish state raises no
        /// PropertyChanged here.
        /// </summary>
        public bool IsPublished { get { return _proxyManagement.GetProxyState(this); } }

        public IndividualAddress IndividualAddress { get; set; }
        internal DateTime LatestDiscoveryResponse { get; private set; }

        internal SearchResponse OriginalResponse
        {
            get
            {
                lock (_lock)
                {
                    return _originalResponse;
                }
            }
            // Each new response counts as a fresh sighting, so the timestamp is refreshed inside
            // the same lock as the field.
            set
            {
                lock (_lock)
                {
                    LatestDiscoveryResponse = DateTime.UtcNow;
                    _originalResponse = value;
                }
            }
        }

        internal SearchResponseExtended OriginalResponseExtended
        {
            get
            {
                lock (_lock)
                {
                    return _originalResponseExtended;
                }
            }
            set
            {
                lock (_lock)
                {
                    LatestDiscoveryResponse = DateTime.UtcNow;
                    _originalResponseExtended = value;
                }
            }
        }

        /// <summary>
        /// Tunneling alone gives "Tun", both flags give "Tun, DevMgmtV2", and neither gives an
        /// empty string.
        /// </summary>
        internal string SupportedServices
        {
            get
            {
                string result = string.Empty;
                if (SupportsTunneling)
                {
                    result = "Tun";
                }

                if (SupportsKnxIpDevMgmtV2)
                {
                    if (!string.IsNullOrEmpty(result))
                    {
                        result += ", ";
                    }
                    result += "DevMgmtV2";
                }

                return result;
            }
        }

        /// <summary>
        /// Joins the device IP address and KNX/IP port with a colon; a null IpAddress leaves only
        /// ":" and the port.
        /// </summary>
        internal string EndPointInfo
        {
            get { return string.Format("{0}:{1}", IpAddress, KnxIpPort); }
        }

        internal bool SupportsTcp { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public override string ToString()
        {
            return string.Format("Name={0}, IP={1}, Port={2}, Svcs={3}, Tcp={4}, OptKnx={5}",
                Name, IpAddress, KnxIpPort, SupportedServices, SupportsTcp, UsesOptimizedKnx);
        }

        /// <summary>
        /// Calls SetProxyState only when the requested state differs from the one the manager
        /// reports, so repeating the same value sends no change request.
        /// </summary>
        internal void SetPublishState(bool publish)
        {
            var isProxied = _proxyManagement.GetProxyState(this);
            if (publish == isProxied)
            {
                return;
            }

            _proxyManagement.SetProxyState(this, publish);
        }

        /// <summary>
        /// With no subscribers the event is null and nothing is raised; CallerMemberName fills in
        /// the name when a setter passes no argument.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
