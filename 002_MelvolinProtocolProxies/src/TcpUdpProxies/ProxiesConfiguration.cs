using System;
using System.Collections.Generic;

namespace Melvolin.ProtocolProxies.TcpUdpProxies
{
    /// <summary>
    /// TCP/UDP proxies configuration
    /// </summary>
    public class ProxiesConfiguration
    {
        public List<ProxyConfiguration> ProxyConfigurations = new List<ProxyConfiguration>();

        /// <summary>
        /// Class ProxyConfiguration. For now, a ProxyConfiguration is for TCP only.
        /// </summary>
        public class ProxyConfiguration
        {
            /// <inheritdoc />
            public override string ToString()
            {
                return $"local:{LocalPort} to {RemoteIpOrDns}:{RemotePort}";
            }

            private string _comment = string.Empty;
            private string _connectionErrorInfo = string.Empty;

            /// <summary>
            ///  Init a TCP only ProxyConfiguration entry.
            /// </summary>
            /// <param name="remoteIpOrDns"></param>
            /// <param name="remotePort"></param>
            /// <param name="localPort"></param>
            /// <param name="shortName"></param>
            public ProxyConfiguration(string remoteIpOrDns, ushort remotePort, ushort localPort, string shortName)
            {
                RemoteIpOrDns = remoteIpOrDns;
                RemotePort = remotePort;
                LocalPort = localPort;
                SendOptions = TcpConnectionSendOptions.Default;
                ShortName = MakeShortName(shortName);
                // Zero means no limit on concurrent connections; the limiting constructors reject
                // values below 1.
                MaximumConcurrentConnections = 0;

            }

            /// <summary>
            /// Init a TCP only ProxyConfiguration entry.
            /// </summary>
            /// <param name="remoteIpOrDns"></param>
            /// <param name="remotePort"></param>
            /// <param name="localPort"></param>
            /// <param name="shortName"></param>
            /// <param name="maximumConcurrentConnections"></param>
            /// <exception cref="ArgumentOutOfRangeException"></exception>
            public ProxyConfiguration(string remoteIpOrDns, ushort remotePort, ushort localPort, string shortName, int maximumConcurrentConnections)
            {
                // A limit has to be at least 1; use the constructor without a limit for unlimited.
                if (maximumConcurrentConnections < 1)
                {
                    throw new ArgumentOutOfRangeException(nameof(maximumConcurrentConnections), "concurrent connection limit must be greater than 0");
                }
                RemoteIpOrDns = remoteIpOrDns;
                RemotePort = remotePort;
                LocalPort = localPort;
                SendOptions = TcpConnectionSendOptions.Default;
                // MakeShortName reads RemoteIpOrDns and RemotePort, so it must run after they are
                // set.
                ShortName = MakeShortName(shortName);
                MaximumConcurrentConnections = maximumConcurrentConnections;
            }

            /// <summary>
            /// Init a TCP only ProxyConfiguration entry.
            /// </summary>
            /// <param name="remoteIpOrDns"></param>
            /// <param name="remotePort"></param>
            /// <param name="localPort"></param>
            /// <param name="sendOptions"></param>
            /// <param name="shortName"></param>
            internal ProxyConfiguration(string remoteIpOrDns, ushort remotePort, ushort localPort, TcpConnectionSendOptions sendOptions, string shortName)
            {
                RemoteIpOrDns = remoteIpOrDns;
                RemotePort = remotePort;
                LocalPort = localPort;
                SendOptions = sendOptions;
                ShortName = MakeShortName(shortName);
                MaximumConcurrentConnections = 0;
            }

            /// <summary>
            /// Init a TCP only ProxyConfiguration entry.
            /// </summary>
            /// <param name="remoteIpOrDns"></param>
            /// <param name="remotePort"></param>
            /// <param name="localPort"></param>
            /// <param name="shortName"></param>
            /// <param name="maximumConcurrentConnections"></param>
            /// <param name="sendOptions"></param>
            internal ProxyConfiguration(string remoteIpOrDns, ushort remotePort, ushort localPort, TcpConnectionSendOptions sendOptions, string shortName, int maximumConcurrentConnections)
            {
                if (maximumConcurrentConnections < 1)
                {
                    throw new ArgumentOutOfRangeException(nameof(maximumConcurrentConnections), "concurrent connection limit must be greater than 0");
                }
                RemoteIpOrDns = remoteIpOrDns;
                RemotePort = remotePort;
                LocalPort = localPort;
                SendOptions = sendOptions;
                ShortName = MakeShortName(shortName);
                MaximumConcurrentConnections = maximumConcurrentConnections;
            }

            private string MakeShortName(string shortName)
            {
                if (!string.IsNullOrEmpty(shortName))
                {
                    return shortName;
                }

                return $"TCP to {RemoteIpOrDns}:{RemotePort}";
            }

            /// <summary>
            /// Error info shown in MELVOLIN Connect user interface.
            /// </summary>
            public string ConnectionErrorInfo
            {
                get => _connectionErrorInfo;
                internal set
                {
                    // Assigning the same value again raises no event.
                    if (value == _connectionErrorInfo)
                    {
                        return;
                    }
                    _connectionErrorInfo = value;
                    ErrorInfoChanged?.Invoke(_connectionErrorInfo);
                }
            }

            /// <summary>
            /// Comment info shown in MELVOLIN Connect user interface.
            /// </summary>
            public string Comment
            {
                get => _comment;
                internal set
                {
                    // Assigning the same value again raises no event.
                    if (value == _comment)
                    {
                        return;
                    }
                    _comment = value;
                    CommentChanged?.Invoke(_comment);
                }
            }

            /// <summary>
            /// The remote TCP port to be connected to by the local proxy server.
            /// </summary>
            public ushort RemotePort { get; }
            /// <summary>
            /// The local TCP port to be exposed by the local proxy server.
            /// </summary>
            public ushort LocalPort { get; }
            /// <summary>
            /// The optimization configuration with e.g. max. chunk size and the size of the send window.
            /// </summary>
            internal TcpConnectionSendOptions SendOptions { get; }
            /// <summary>
            /// Short name of the TCP proxy configuration.
            /// </summary>
            public string ShortName { get; }
            /// <summary>
            /// Remote IP or DNS name
            /// </summary>
            public string RemoteIpOrDns { get; }
            /// <summary>
            /// Maximumn concurrent connections allowed.
            /// </summary>
            public int MaximumConcurrentConnections { get; }
            /// <summary>
            /// Event fires if error info changes.
            /// </summary>
            public event Action<string> ErrorInfoChanged;
            /// <summary>
            /// Event fires if comment changes.
            /// </summary>
            public event Action<string> CommentChanged;
        }
    }
}
