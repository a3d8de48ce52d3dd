using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Melvolin.ManagedClient.Internal;
using Melvolin.ManagedClient.MelvolinMessages;

namespace Melvolin.ManagedClient
{
    /// <summary>
    /// IP/TCP Server that waits for incoming connections (e.g. SNP, KNXnet/IP)
    /// </summary>
    public sealed class TcpServer : SocketBase
    {
        static readonly IAnyLog _log = Logging.GetLogger(typeof(TcpServer));

        /// <summary>
        /// constructor for server socket
        /// note: you need to call <see cref="Start"/> to start the TCP server
        /// </summary>
        /// <param name="client">the client</param>
        public TcpServer(MelvolinClient client)
            : base(client, _log)
        {
        }

        /// <summary>
        /// multi-language description
        /// </summary>
        public override string ToString()
        {
            return base.ToString() + " (server)";
        }

        /// <summary>
        /// ip address the server is listening on
        /// </summary>
        public IPAddress ListenIp { get; private set; }


        /// <summary>
        /// endpoint the server is listening on
        /// </summary>
        public IPEndPoint LocalEndPoint => new IPEndPoint(ListenIp, LocalPort);

        internal override IpProtocol Protocol => IpProtocol.Tcp;

        /// <summary>
        /// starts up the server to listen for incoming connections
        /// </summary>
        /// <param name="port">the port to listen on (e.g. 3671 for SNP)</param>
        public async Task Start(ushort port)
        {
            // The request always asks to listen on all interfaces. The address and port actually
            // used are taken from the start response.
            Register(port);
            await MelvolinClient.SendMessage(new TcpServerStartRequest(IPAddress.Any, port));
            // Completes only after OnMessageFromRemote has accepted a TcpServerStartResponse and
            // set the state to Connected.
            await WaitForState(ConnectionState.Connected);
        }

        /// <summary>
        /// server side delegate for new connections
        /// </summary>
        /// <param name="connectionAccepted">incoming connection</param>
        public delegate void OnNewConnectionHandler(TcpConnection connectionAccepted);


        /// <summary>
        /// event fired when new connections are coming in
        /// </summary>
        public event OnNewConnectionHandler OnNewConnection;

        internal override void OnMessageFromRemote(MelvolinMessageWithSocket msg)
        {
            switch (msg)
            {
                case TcpServerStartResponse tcpServerStartResponse:
                    // A start response is accepted only once. A nonzero Socket means the server
                    // already started, and port 0 is rejected. A rejected message is only logged,
                    // so the state stays unchanged and Start keeps waiting.
                    if (Socket != 0 || tcpServerStartResponse.Port == 0)
                    {
                        _log.FatalFormat(
                            "received unexpected msg, port={0}, socket #{1}, msg={2}",
                            LocalPort, Socket, msg);
                        return;
                    }

                    // Socket, address and port come from the response, which can differ from what
                    // was requested, e.g. when port 0 was passed.
                    Socket = tcpServerStartResponse.Socket;
                    ListenIp = tcpServerStartResponse.IpAddress;
                    LocalPort = tcpServerStartResponse.Port;
                    UpdateState(ConnectionState.Connected);
                    _log.InfoFormat("TCP server started socket #{0}, Endpoint={1}:{2}", Socket, ListenIp, LocalPort);

                    break;
                case TcpServerConnectionIndication tcpServerConnectionIndication:
                    // A new TcpConnection is built for every indication. If nobody subscribes to
                    // OnNewConnection, it is created and then not referenced again here.
                    var conn = new TcpConnection(MelvolinClient, tcpServerConnectionIndication);
                    OnNewConnection?.Invoke(conn);

                    break;

                default:
                    _log.FatalFormat("received unexpected msg {0}", msg);
                    break;
            }
        }

        /// <summary>
        /// Closing the listening socket raises no event for the server.
        /// </summary>
        internal override void OnSocketClosed()
        {
        }
    }
}
