/*
 * Accepts TCP clients on one endpoint and hands each to a callback on a dedicated thread. The
 * listener and thread start in the constructor. Dispose stops the listener, which ends the accept
 * loop, and waits up to two seconds before aborting the thread.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Melvolin.ManagedClient;

namespace Melvolin.ProtocolProxies.KnxIp
{
    internal class KnxIpTcpServer : IDisposable
    {
        static readonly IAnyLog Log = Logging.GetLogger(typeof (KnxIpTcpServer));
        readonly Thread _acceptThread;
        readonly IPEndPoint _localBinding;
        readonly Action<TcpClient> _onClientConnected;
        readonly TcpListener _tcpListener;

        internal KnxIpTcpServer(IPEndPoint localBinding, Action<TcpClient> onClientConnected)
        {
            _localBinding = localBinding;
            _onClientConnected = onClientConnected;

            _tcpListener = new TcpListener(_localBinding);
            _tcpListener.Start();

            _acceptThread = new Thread(AcceptThread);
            _acceptThread.Name = ToString();
            _acceptThread.Start();
        }

        /// <summary>
        /// Stopping the listener is what makes AcceptTcpClient fail and AcceptThread return; the
        /// join bounds the wait for that.
        /// </summary>
        public void Dispose()
        {
            _tcpListener.Stop();

            if (!_acceptThread.Join(2000))
            {
                Log.FatalFormat("access thread must be killed");
                _acceptThread.Abort();
            }
        }

        public override string ToString()
        {
            return string.Format("TCP server on {0}", _localBinding);
        }

        /// <summary>
        /// The callback runs on this thread, so the next client is accepted only after it returns.
        /// A SocketException ends the loop without a log entry, while any other exception outside
        /// the per-client handling ends it with one.
        /// </summary>
        void AcceptThread()
        {
            try
            {
                for(;;)
                {
                    var local = _tcpListener;

                    if( local == null )
                    {
                        break;
                    }

                    var tcpClient = local.AcceptTcpClient();
                    try
                    {
                        Log.InfoFormat("AcceptThread accepted client on {0} from {1}", tcpClient.Client.LocalEndPoint, tcpClient.Client.RemoteEndPoint);
                        _onClientConnected(tcpClient);
                    }
                    catch (Exception ex)
                    {
                        // Only this client is dropped; the loop goes on accepting others.
                        Log.ErrorFormat("AcceptThread failed to take client: {0}", ex);
                        tcpClient.Close();
                    }
                }
            }
            catch (SocketException)
            {
                // may occur on closing
            }
            catch (Exception ex)
            {
                Log.InfoFormat("AcceptThread closes abnormally: {0}", ex);
            }
        }
    }
}
