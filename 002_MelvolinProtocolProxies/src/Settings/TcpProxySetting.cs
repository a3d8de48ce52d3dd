/*
 * Holds one serializable TCP forwarding entry: a local port, a remote host and port, and a
 * comment. Two entries are equal by value over those four fields. ConnectionErrorInfo is not part
 * of equality, and it is the only property that raises change notifications.
 */
using System.ComponentModel;
using System.Net;
using System.Runtime.CompilerServices;

namespace Melvolin.ProtocolProxies.Settings
{
    [System.Serializable]
    public class TcpProxySetting : INotifyPropertyChanged, System.IEquatable<TcpProxySetting>
    {
        public bool Equals(TcpProxySetting other)
        {
            if (other == null)
            {
                return false;
            }
            // With no operator overload, == here compares references, so an entry always equals
            // itself.
            if (this == other)
            {
                return true;
            }
            return RemotePort == other.RemotePort && LocalPort == other.LocalPort && Comment == other.Comment && RemoteIpOrDns == other.RemoteIpOrDns;
        }

        /// <summary>
        /// Leaves both ports at 0 and the strings at null.
        /// </summary>
        public TcpProxySetting()
        {

        }

        internal TcpProxySetting(string remoteAddress, ushort remotePort, ushort localPort)
        {
            RemoteIpOrDns = remoteAddress;
            RemotePort = remotePort;
            LocalPort = localPort;
        }

        internal TcpProxySetting(IPAddress remoteAddress, ushort remotePort, ushort localPort)
        {
            // The address is stored as text; a null address throws here.
            RemoteIpOrDns = remoteAddress.ToString();
            RemotePort = remotePort;
            LocalPort = localPort;
        }

        public ushort RemotePort { get; set; }
        public ushort LocalPort { get; set; }
        public string Comment { get; set; }
        public string RemoteIpOrDns { get; set; }

        private string _connectionErrorInfo;

        public string ConnectionErrorInfo
        {
            get { return _connectionErrorInfo; }
            set
            {
                _connectionErrorInfo = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public override string ToString()
        {
            // For example, local 8080, remote host h, port 80 and no comment give "local #8080 to
            // remote h:80, comment ".
            return $"local #{LocalPort} to remote {RemoteIpOrDns}:{RemotePort}, comment {Comment}";
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
