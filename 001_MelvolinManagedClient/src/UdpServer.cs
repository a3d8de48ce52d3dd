using System;
using System.Net;
using System.Threading.Tasks;
using Melvolin.ManagedClient.Internal;
using Melvolin.ManagedClient.MelvolinMessages;

namespace Melvolin.ManagedClient
{
    /// <summary>
    /// UDP Socket handling events
    /// note: instance releases prematurely when the socket was closed locally and DataReceived event is invoked with null values
    /// </summary>
    public sealed class UdpServer : SocketBase
    {
        static readonly IAnyLog _log = Logging.GetLogger(typeof(UdpServer));

        /// <summary>
        /// Constructor for UDP server socket
        /// note: you need to call <see cref="Start"/> to start the UDP server
        /// </summary>
        /// <param name="client"></param>
        public UdpServer(MelvolinClient client)
            : base(client, _log)
        {
        }

        internal override IpProtocol Protocol => IpProtocol.Udp;

        /// <summary>
        /// local address the UDP server is bound to
        /// (filled in when connection state is set to connected)
        /// </summary>
        public IPAddress LocalAddress { get; private set; }

        /// <summary>
        /// local endpoint the UDP server is bound to
        /// (filled in when connection state is set to connected)
        /// </summary>
        public IPEndPoint LocalEndPoint => new IPEndPoint(LocalAddress, LocalPort);

        /// <summary>
        /// returns true when the connection state is Connected
        /// </summary>
        public bool IsConnected => State == ConnectionState.Connected;

        /// <summary>
        /// multi-lang description
        /// </summary>
        public override string ToString()
        {
            return "UdpServer " + base.ToString();
        }

        /// <summary>
        /// Called when data is delivered asynchronously to this UDP server
        /// </summary>
        /// <param name="sender">Reference to this UDP server instance</param>
        /// <param name="sourceEndPoint">Remote endpoint (IP+port) where data came from</param>
        /// <param name="data">Data delivered</param>
        public delegate void OnData(UdpServer sender, IPEndPoint sourceEndPoint, byte[] data);

        /// <summary>
        /// fired when received UDP messages are being dispatched
        /// </summary>
        public event OnData DataReceived;

        /// <summary>
        /// start the UDP socket server (bind to a certain port on a certain network interface card)
        /// </summary>
        /// <param name="ipAddress">ip address to listen on</param>
        /// <param name="port">port to listen on (or 0 = any)</param>
        /// <param name="knxIpLocalAckFlag">the KNX IP specified flag to ask for local ack (only for knx_ip_router type socket)</param>
        /// <param name="listenBroadcastFlag">flag if we want to receive line broadcast (KNX_ROUTING)</param>
        /// <param name="listenOnLocalAddressFlag">flag that defines if the broadcast should be travelled also on the line selected inn IpAddress/ListenIpNic (not just on all lines))</param>
        internal async Task StartWithKnxIpOption(
            IPAddress ipAddress, ushort port, bool knxIpLocalAckFlag, bool listenBroadcastFlag = false, bool listenOnLocalAddressFlag = true)
        {
            await InternalStart(ipAddress, port, knxIpLocalAckFlag, listenBroadcastFlag, listenOnLocalAddressFlag);
        }

        /// <summary>
        /// start the UDP socket server (bind to a certain port on a all network interface cards)
        /// </summary>
        /// <param name="port">port to listen on (or 0 = any)</param>
        /// <param name="listenBroadcastFlag">flag if we want to receive line broadcast (KNX_ROUTING)</param>
        /// <param name="listenOnLocalAddressFlag">flag that defines if the broadcast should be travelled also on the line selected inn IpAddress/ListenIpNic (not just on all lines))</param>
        /// <returns>the async task</returns>
        public async Task Start(ushort port, bool listenBroadcastFlag = false, bool listenOnLocalAddressFlag = true)
        {
            // Binds all interfaces with the local-ack flag off. Only StartWithKnxIpOption can set
            // that flag.
            await Start(IPAddress.Any, port, listenBroadcastFlag, listenOnLocalAddressFlag);
        }

        /// <summary>
        /// start the UDP socket server (bind to a certain port on a certain network interface card)
        /// </summary>
        /// <param name="ipAddress">ip address to listen on</param>
        /// <param name="port">port to listen on (or 0 = any)</param>
        /// <param name="listenBroadcastFlag">flag if we want to receive line broadcast (KNX_ROUTING)</param>
        /// <param name="listenOnLocalAddressFlag">flag that defines if the broadcast should be travelled also on the line selected inn IpAddress/ListenIpNic (not just on all lines))</param>
        public async Task Start(IPAddress ipAddress, ushort port, bool listenBroadcastFlag = false, bool listenOnLocalAddressFlag = true)
        {
            await InternalStart(ipAddress, port, false, listenBroadcastFlag, listenOnLocalAddressFlag);
        }

        private async Task InternalStart(
            IPAddress ipAddress, ushort port, bool knxIpLocalAckFlag, bool listenBroadcastFlag, bool listenOnLocalAddressFlag)
        {
            // Only a Disconnected server can start. Calling Start again while Connecting or
            // Connected throws.
            if (State != ConnectionState.Disconnected)
            {
                throw new InvalidOperationException(
                    $"can not connect UdpServer which is not disconnected but in state {State}");
            }

            if (listenBroadcastFlag && !IPAddress.Any.Equals(ipAddress))
            {
                throw new InvalidOperationException("Broadcast support only works when binding against 0.0.0.0");
            }

            Register(port);
            // Note the inversion: the request carries the negation of listenOnLocalAddressFlag.
            await MelvolinClient.SendMessage(new UdpServerStartRequest(ipAddress, port, knxIpLocalAckFlag, listenBroadcastFlag, !listenOnLocalAddressFlag));
            // Completes only after OnMessageFromRemote has accepted a UdpServerStartResponse and
            // set the state to Connected.
            await WaitForState(ConnectionState.Connected);
        }

        /// <summary>
        /// send a bunch of data towards a certain endpoint
        /// </summary>
        /// <param name="destinationEndPoint">the ip endpoint to send the data towards</param>
        /// <param name="data">the data to send over</param>
        public async Task SendToAsync(IPEndPoint destinationEndPoint, byte[] data)
        {
            // IPEndPoint.Port is an int, and the cast keeps its low 16 bits. Valid ports from 0 to
            // 65535 pass through unchanged.
            await SendToAsync(destinationEndPoint.Address, (ushort)destinationEndPoint.Port, data);
        }

        /// <summary>
        /// send a bunch of data towards a certain endpoint
        /// </summary>
        /// <param name="address">the target ip</param>
        /// <param name="port">the target port</param>
        /// <param name="data">the data to send over</param>
        public async Task SendToAsync(IPAddress address, ushort port, byte[] data)
        {
            MelvolinClient.CheckConnected();
            // Every datagram waits for its own UdpSendToResponse before the task completes.
            await SendMessageAndWaitForResponse(new UdpSendToRequest(address, port, data), typeof(UdpSendToResponse));
        }

        internal override void OnMessageFromRemote(MelvolinMessageWithSocket msg)
        {
            switch (msg)
            {
                case UdpServerStartResponse udpServerStartResponse:
                    // Accepted only while Connecting. If LocalPort is already nonzero, the
                    // response must report that same port; otherwise it is logged and dropped, and
                    // Start keeps waiting.
                    if ((State != ConnectionState.Connecting) ||
                        ((LocalPort != 0) && (LocalPort != udpServerStartResponse.Port)))
                    {
                        _log.FatalFormat(
                            "received unexpected msg, port={0}, socket #{1}, msg={2}",
                            LocalPort, Socket, msg);
                        return;
                    }

                    // With port 0 the actual port is known only from this response.
                    LocalPort = udpServerStartResponse.Port;
                    LocalAddress = udpServerStartResponse.IpAddress;
                    Socket = udpServerStartResponse.Socket;
                    UpdateState(ConnectionState.Connected);

                    break;
                case UdpDataIndication udpDataIndication:
                    // Raises one event per datagram, carrying the sender's address and port.
                    DataReceived?.Invoke(this, new IPEndPoint(udpDataIndication.RemoteAddress, udpDataIndication.RemotePort), udpDataIndication.Data);
                    break;

                default:
                    _log.FatalFormat("received unexpected msg {0}", msg);
                    break;
            }
        }

        internal override void OnSocketClosed()
        {
            // A close is reported through DataReceived with a null endpoint and an empty array.
            // Handlers must check for the null endpoint before using it.
            DataReceived?.Invoke(this, null, Array.Empty<byte>());
        }
    }
}
