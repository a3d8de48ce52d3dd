/*
 * Holds an enabled flag and an observable list of TCP forwarding entries, with equality that
 * compares the flag and then the entries in order. The implicit conversion builds a
 * ProxiesConfiguration from the entries and routes its error and comment events back into the
 * matching entries.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Melvolin.ProtocolProxies.TcpUdpProxies;

namespace Melvolin.ProtocolProxies.Settings
{
    [System.Serializable]
    public class TcpProxySettings : INotifyPropertyChanged, System.IEquatable<TcpProxySettings>
    {
        private bool _isEnabled;

        /// <summary>
        /// Entries are compared index by index, so the same entries in a different order are
        /// unequal. Only IsEnabled and the list take part in the comparison.
        /// </summary>
        public bool Equals(TcpProxySettings other)
        {
            if (other == null)
            {
                return false;
            }
            if (_isEnabled != other.IsEnabled)
            {
                return false;
            }
            if (TcpProxyList.Count != other.TcpProxyList.Count)
            {
                return false;
            }
            for (var index = 0; index < TcpProxyList.Count; index++)
            {
                if (!TcpProxyList[index].Equals(other.TcpProxyList[index]))
                {
                    return false;
                }

            }

            return true;
        }

        /// <summary>
        /// The list is created once and has no setter, so it can only be changed in place.
        /// </summary>
        internal TcpProxySettings()
        {
            TcpProxyList = new ObservableCollection<TcpProxySetting>();
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                _isEnabled = value;
                OnPropertyChanged();
            }
        }

        public ObservableCollection<TcpProxySetting> TcpProxyList { get; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        /// <summary>
        /// Converts the TCP proxy settings into a proxies configuration.
        /// </summary>
        /// <param name="settings"></param>
        public static implicit operator ProxiesConfiguration(TcpProxySettings settings)
        {
            // Each entry becomes a TCP proxy configuration with default send options. The flag is
            // not carried over, so disabled settings still convert to all of their entries.
            var proxiesConfiguration = new ProxiesConfiguration();
            foreach (var proxySetting in settings.TcpProxyList)
            {
                var proxyConfiguration = new ProxiesConfiguration.ProxyConfiguration(proxySetting.RemoteIpOrDns,
                    proxySetting.RemotePort, proxySetting.LocalPort,
                    TcpConnectionSendOptions.Default, "TCP");
                // These handlers capture the entry, so later error or comment changes in the
                // configuration are written back to the same settings object; only the error text
                // raises PropertyChanged there.
                proxyConfiguration.ErrorInfoChanged += text => { proxySetting.ConnectionErrorInfo = text; };
                proxyConfiguration.CommentChanged += comment => { proxySetting.Comment = comment; };
                proxiesConfiguration.ProxyConfigurations.Add(proxyConfiguration);
            }

            return proxiesConfiguration;
        }
    }
}
