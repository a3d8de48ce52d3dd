/*
 * Accepts TCP clients on a local port and bridges each one to a remote host through the Melvolin
 * client. Start opens the listener and starts an acceptance thread. For each accepted socket, that
 * thread wraps a new TcpConnection in a RemoteTcpConnectionHandler and connects it to the resolved
 * remote address. On success, the handler is added to _openConnections and reported to the
 * notification sink and the log window. Handlers report their end through OnConnectionClosed,
 * which removes them and signals _connectionClosed so an acceptance thread held back by
 * MaximumConcurrentConnections can accept again. Dispose stops the thread and disposes any
 * connections still open.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Melvolin.ManagedClient;
using Melvolin.ManagedClient.Internal;
using static Melvolin.ManagedClient.Logging;

namespace Melvolin.ProtocolProxies.TcpUdpProxies
{
    internal class TcpProxy : IDisposable
    {
        private static readonly IAnyLog Log = Logging.GetLogger(typeof (TcpProxy));
        /// <summary>
        /// Writes user-facing lines for start, stop, open, close and connect failures. It is called
        /// without a null check, so it must be supplied.
        /// </summary>
        private readonly Action<string> _addLineToLogWindow;
        private readonly ProxiesConfiguration.ProxyConfiguration _configuration;
        private readonly IConnectionNotifications _connectionNotifications;
        /// <summary>
        /// Live connections, used both by the acceptance thread and by the close callback, so every
        /// access takes a lock on the list itself.
        /// </summary>
        private readonly List<RemoteTcpConnectionHandler> _openConnections =
            new List<RemoteTcpConnectionHandler>();
        /// <summary>
        /// Auto-reset, so each close wakes the waiting acceptance thread once. A Set with no waiter
        /// stays signalled until the next wait, so a close between the count check and the wait is
        /// not lost.
        /// </summary>
        private readonly AutoResetEvent _connectionClosed = new AutoResetEvent(false);
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private Thread _acceptanceThread;
        private TcpListener _localListener;
        private MelvolinClient _melvolinClient;

        public override string ToString()
        {
            return $"TcpProxy {_configuration.ShortName} - {_configuration}";
        }

        public TcpProxy(ProxiesConfiguration.ProxyConfiguration configuration, Action<string> addLineToLogWindow,
                        IConnectionNotifications connectionNotifications)
        {
            _configuration = configuration;
            _configuration.ConnectionErrorInfo = string.Empty;
            _addLineToLogWindow = addLineToLogWindow;
            _connectionNotifications = connectionNotifications;
            Log.InfoFormat("starting TCP proxy '{0}' for {1} with send options {2}", _configuration.ShortName, _configuration, _configuration.SendOptions);
        }

        public uint LocalPort
        {
            // A configured local port of 0 is possible only when Start ran with performPortCheck
            // false; the OS-chosen port is then read from the listener.
            get { return _configuration.LocalPort == 0 ? (uint) ((IPEndPoint)_localListener.LocalEndpoint).Port : _configuration.LocalPort; }
        }

        public IPEndPoint LocalEndpoint => (IPEndPoint) _localListener.LocalEndpoint;

        public string RemoteEndpointInfo => $"{_configuration.RemoteIpOrDns}:{_configuration.RemotePort}";

        public uint RemotePort => _configuration.RemotePort;

        public string RemoteIpOrDns => _configuration.RemoteIpOrDns;

        public void Dispose()
        {
            // The stop event is set first so an acceptance thread waiting for a free slot wakes
            // and leaves. Stopping the listener then makes a blocked AcceptTcpClient throw, which
            // also ends the loop.
            _stop.Set();
            if (_localListener != null)
            {
                _localListener.Stop();
            }
            if (_acceptanceThread != null)
            {
                // Waits up to three seconds for the thread to finish before aborting it.
                if (!_acceptanceThread.Join(3000))
                {
                    Log.FatalFormat("failed to stop tcp proxy {0}, terminating now", _configuration);
                    _acceptanceThread.Abort();
                }
                _acceptanceThread = null;
            }
            _addLineToLogWindow($"Stopped {_configuration.ShortName} proxy for {_configuration.RemoteIpOrDns}:{_configuration.RemotePort}.");
            _localListener = null;
            // Open connections are disposed only after the acceptance thread has been stopped, so
            // no new one is added while the list is emptied.
            lock (_openConnections)
            {
                _openConnections.ForEach(c => c.Dispose());
                _openConnections.Clear();
            }
            _stop.Dispose();
            _connectionClosed.Dispose();
        }

        public void Start(MelvolinClient client, bool performPortCheck = true, IPAddress localIpAddress = null)
        {
            // A null address means listening on all local interfaces.
            if (localIpAddress == null)
            {
                localIpAddress = IPAddress.Any;
            }
            try
            {
                // With performPortCheck false, a port of 0 is not rejected here; a local port of 0
                // then lets the OS pick the listening port.
                if (performPortCheck)
                {
                    if (_configuration.RemotePort == 0 || _configuration.LocalPort == 0)
                    {
                        throw new
                            MelvolinProxyException(
                            $"Cannot start {_configuration.ShortName} proxy for remote IP/DNS {_configuration.RemoteIpOrDns} as local or remote port is 0 (local={_configuration.LocalPort}, remote={_configuration.RemotePort})");
                    }
                }
                _melvolinClient = client;
                _localListener = new TcpListener(localIpAddress, _configuration.LocalPort);
                // Backlog of one: at most one pending connection waits in the OS queue while the
                // acceptance thread is busy connecting the previous client.
                _localListener.Start(1);
                Log.InfoFormat("started TcpListener on {0}", _localListener.LocalEndpoint);
                _acceptanceThread = new Thread(AcceptanceThread)
                {
                    Name = $"TCP proxy acpt for local port {_configuration.LocalPort}"
                };
                _acceptanceThread.Start();
                _addLineToLogWindow($"Started {_configuration.ShortName} proxy for {_configuration.RemoteIpOrDns}:{_configuration.RemotePort} from local endpoint {_localListener.LocalEndpoint}.");
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("exception during {2} Proxy start for local port {1}: {0}", ex.Message,
                                _configuration.LocalPort, _configuration.ShortName);
                _configuration.ConnectionErrorInfo = ex.Message;
                throw;
            }
        }

        private void AcceptanceThread()
        {
            Log.InfoFormat("{0} starting ", this);
            try
            {
                while (!_stop.WaitOne(0))
                {
                    try
                    {
                        // A maximum of 0 or less means no limit. For example, with a maximum of 2
                        // and two connections open, the thread blocks in WaitAny. A close signals
                        // _connectionClosed (index 1), the loop re-reads the count, finds 1 and
                        // goes on to accept.
                        if (_configuration.MaximumConcurrentConnections > 0)
                        {
                            int openConnectionCount;
                            do
                            {
                                lock (_openConnections)
                                {
                                    openConnectionCount = _openConnections.Count;
                                }
                                if (openConnectionCount < _configuration.MaximumConcurrentConnections)
                                {
                                    break;
                                }
                                Logger.InfoFormat(
                                    "{0}: waiting for free connection, currently active {1}, max = {2}", this,
                                    openConnectionCount, _configuration.MaximumConcurrentConnections);
                                var queueResult = WaitHandle.WaitAny(new WaitHandle[] {_stop, _connectionClosed});
                                // Index 0 is _stop. This break leaves only the inner loop; the
                                // check below then ends the outer one.
                                if (queueResult == 0) // stop event triggered
                                {
                                    break;
                                }
                                lock (_openConnections)
                                {
                                    openConnectionCount = _openConnections.Count;
                                }

                                Logger.InfoFormat("{0}: connection free (again), currently {1}/{2}", this,
                                                  openConnectionCount,
                                                  _configuration.MaximumConcurrentConnections);
                            } while (!_stop.WaitOne(0));
                        }

                        // Also catches a stop that arrived while waiting for a slot, before the
                        // thread blocks in AcceptTcpClient.
                        if (_stop.WaitOne(0))
                        {
                            break;
                        }
                        Logger.InfoFormat("{0}: accepting new client connection", this);

                        var tcpClient =
                            _localListener.
                                AcceptTcpClient();

                        // 0 means reads on the local socket never time out.
                        tcpClient.ReceiveTimeout = 0;
                        // Sends are confirmed unless the configuration asks for the Unconfirmed
                        // method.
                        var newConnection =
                            new RemoteTcpConnectionHandler(
                                new TcpConnection(_melvolinClient) { IsSendConfirmed = _configuration.SendOptions.Method != TcpConnectionSendOptions.SendMethod.Unconfirmed }, 
                                tcpClient,
                                OnConnectionClosed,
                                _configuration.SendOptions);

                        // The remote name is resolved again for each new client, so an address
                        // change takes effect on the next connection.
                        var remoteIp = _melvolinClient.GetRemoteIpAddress(_configuration.RemoteIpOrDns);

                        // Blocks on the connect, so no further client is accepted until this one
                        // has connected or failed. A failed connection is disposed and never
                        // counted.
                        if (remoteIp == null || !newConnection.ConnectAsync(remoteIp, _configuration.RemotePort).Result)
                        {
                            Log.WarnFormat("Failed to connect to remote address {0}:{1}", FormatRemoteIpOrDns(_configuration.RemoteIpOrDns, remoteIp), _configuration.RemotePort);
                            _addLineToLogWindow($"Failed to connect from {tcpClient?.Client?.RemoteEndPoint} via {_configuration.ShortName} to {FormatRemoteIpOrDns(_configuration.RemoteIpOrDns, remoteIp)}:{_configuration.RemotePort}");
                            newConnection.Dispose();
                        }
                        else
                        {
                            lock (_openConnections)
                            {
                                // Counted from here, so it takes one of the
                                // MaximumConcurrentConnections slots until OnConnectionClosed
                                // removes it.
                                _openConnections.Add(newConnection);
                                Log.InfoFormat("{0} - added connection, now {1} connections active", this,
                                               _openConnections.Count);
                            }

                            // The client end point text used here is the key that
                            // OnConnectionClosed later passes to RemoveOpenedConnection.
                            _connectionNotifications?.AddOpenedConnection(newConnection.LocalClientEndPointInfo, "TCP",
                                                                          newConnection.LocalClientEndPointInfo +
                                                                          " via " +
                                                                          newConnection.LocalEndPointInfo +
                                                                          " to " +
                                                                          newConnection.RemoteEndPointInfo);
                            newConnection.SetAddNotificationHandlerCalled();
                            _addLineToLogWindow(
                                $"Opened {_configuration.ShortName} connection from {newConnection.LocalClientEndPointInfo} via {newConnection.LocalEndPointInfo} to {newConnection.RemoteEndPointInfo}");
                        }
                    }
                    catch (SocketException e)
                    {
                        // Interrupted or ConnectionReset, which stopping the listener can raise,
                        // end the thread. Any other socket error is logged, and the loop goes back
                        // to accepting.
                        if (e.SocketErrorCode == SocketError.Interrupted
                            || e.SocketErrorCode == SocketError.ConnectionReset)
                        {
                            Log.DebugFormat("{0} - stopping acceptance thread", this);
                            break;
                        }

                        Log.FatalFormat("{0} - SocketException in tcp proxy acceptance thread: {1}", this, e.Print());
                    }
                }
            }
            catch (ThreadAbortException) { /* ignored, expected */}
            catch (ObjectDisposedException) { /* ignored, expected */}
            catch (Exception e)
            {
                Log.FatalFormat("{0} - exception in tcp proxy acceptance thread: {1}", this, e.Print());
            }
        }

        private string FormatRemoteIpOrDns(string remoteIpOrDns, IPAddress remoteIp)
        {
            if (IPAddress.TryParse(remoteIpOrDns, out var _))
            {
                return remoteIp.ToString();
            }

            return $"{remoteIpOrDns} - {remoteIp}";
        }

        /// <summary>
        /// Called by a handler when its connection ends. It drops the connection from the
        /// notification sink, logs the close only when a remote end point was recorded, removes the
        /// handler from the list, signals _connectionClosed and disposes the handler last.
        /// </summary>
        private void OnConnectionClosed(RemoteTcpConnectionHandler remoteTcpConnectionHandler)
        {
            _connectionNotifications?.RemoveOpenedConnection(remoteTcpConnectionHandler.LocalClientEndPointInfo);
            if (!string.IsNullOrEmpty(remoteTcpConnectionHandler.RemoteEndPointInfo))
            {
                _addLineToLogWindow($"Closed {_configuration.ShortName} connection from {remoteTcpConnectionHandler.LocalClientEndPointInfo} via {remoteTcpConnectionHandler.LocalEndPointInfo} to {remoteTcpConnectionHandler.RemoteEndPointInfo}");
            }

            lock (_openConnections)
            {
                // A handler not in the list is simply not found, leaving the count unchanged.
                _openConnections.Remove(remoteTcpConnectionHandler);
                Log.InfoFormat("{0} - removed connection, now {1} connections active", this, _openConnections.Count);
            }
            // Signalled after the removal so that the acceptance thread's re-read sees the lower
            // count.
            _connectionClosed.Set();

            remoteTcpConnectionHandler.Dispose();
        }
    }
}
