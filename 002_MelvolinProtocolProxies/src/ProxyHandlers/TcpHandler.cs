using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

using Melvolin.ManagedClient;
using Melvolin.ProtocolProxies.TcpUdpProxies;

namespace Melvolin.ProtocolProxies.ProxyHandlers {
	/// <summary>
	/// Handler to open TCP-proxy-forwarding sockets.
	/// </summary>
	public class TcpHandler : IDisposable {
		private static readonly IAnyLog Log = Logging.GetLogger(typeof (TcpHandler));
		private readonly Action<string> _addLineToConnectionLog;
		private readonly MelvolinClient _connection;
		private readonly IConnectionNotifications _connectionNotifications;
		private readonly List<TcpProxy> _openConnections = new List<TcpProxy>();

		/// <summary>
		/// Creates an TcpHandler-object for use in a ProxyCoordinator.
		/// </summary>
		/// <param name="connection">An open connection to a device in the network (not held open for the time of the lifetime of the TcpHandler-object, just used to derive IP and TCP port settings)</param>
		/// <param name="addLineToConnectionLog">Will be called when a line is added to protocol, can be used to echo text to the console of a Window program.</param>
		/// <param name="connectionNotifications">Is passed along to the connection keeper. Will be notified on reconnected/disconnected events.</param>
		/// <param name="proxiesConfiguration">Configuration of the proxies (cannot be changed later).</param>
		public TcpHandler(MelvolinClient connection, Action<string> addLineToConnectionLog, IConnectionNotifications connectionNotifications, ProxiesConfiguration proxiesConfiguration) {
			_connection = connection;
			_addLineToConnectionLog = addLineToConnectionLog;
			_connectionNotifications = connectionNotifications;
			ProxiesConfiguration = proxiesConfiguration;
		}

		/// <summary>
		/// True if proxying TCP requests is enabled
		/// </summary>
		public bool IsExposed { get; private set; }

		internal IEnumerable<TcpProxy> ExposedProxies => _openConnections.ToArray();
		private ProxiesConfiguration ProxiesConfiguration { get; }

		/// <summary>
		/// Request to terminate all opened connections.
		/// </summary>
		public void Dispose() {
			DoUnexpose();
		}

		/// <summary>
		/// Allow TCP-push requests from remote clients (request forwarding to given target address) via the given local IP address.
		/// </summary>
		public void DoExpose(IPAddress localIpToBind = null) {
			Log.InfoFormat("{0} - DoExpose", this);
			try {
				// Each configured entry becomes its own proxy; one that fails to start is logged
				// and skipped so the remaining ones still open.
				foreach (var tcpProxySetting in ProxiesConfiguration.ProxyConfigurations) {
					try {
						var proxyConfiguration = new ProxiesConfiguration.ProxyConfiguration(tcpProxySetting.RemoteIpOrDns, tcpProxySetting.RemotePort, tcpProxySetting.LocalPort, TcpConnectionSendOptions.Default, "TCP");
						// Errors reported by the proxy are copied back onto the setting so they
						// can be shown next to that entry.
						proxyConfiguration.ErrorInfoChanged += text => tcpProxySetting.ConnectionErrorInfo = text;
						var tcpProxy = new TcpProxy(proxyConfiguration, _addLineToConnectionLog, _connectionNotifications);
						tcpProxy.Start(_connection, true, localIpToBind);
						_openConnections.Add(tcpProxy);
					} catch (Exception ex) {
						Log.ErrorFormat("failed to open TCP connection to {0}:{1}: {2}", tcpProxySetting.RemoteIpOrDns, tcpProxySetting.RemotePort, ex.Message);
					}
				}
			} finally {
				// Set in finally, so the handler counts as exposed even when some or all proxies
				// failed to start.
				IsExposed = true;
			}
		}

		private void DoUnexpose() {
			Log.InfoFormat("{0} - DoUnexpose", this);
			try {
				foreach (var tcpProxy in _openConnections) {
					// Proxies are matched to their settings by local port, so two settings sharing
					// a local port would have only the first one's comment cleared.
					var configuration = ProxiesConfiguration.ProxyConfigurations.FirstOrDefault(x => x.LocalPort == tcpProxy.LocalPort);
					if (configuration != null)
						configuration.Comment = string.Empty;
					tcpProxy.Dispose();
				}
			} finally {
				// The disposed proxies stay in the list, so ExposedProxies still returns them
				// after unexposing.
				IsExposed = false;
			}
		}
	}
}
