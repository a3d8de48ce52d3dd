using System.Net;

namespace Melvolin.ProtocolProxies.KnxIp
{
    /// <summary>
    /// Store for a currently active connection
    /// </summary>
    internal class ActiveKnxConnection
    {
        /// <summary>
        /// Special channel
        /// </summary>
        public const int InitPhase = -1;

        /// <summary>
        /// Sentinel channel values like InitPhase, used when no tunnelling channel number applies.
        /// </summary>
        public const int ChannellessUdp = -2;
        public const int ChannellessTcp = -3;

        /// <summary>
        /// Ids are unique per process. After 2^32 instances the counter wraps back to 0.
        /// </summary>
        private static readonly object IdCounterLock = new object();
        private static uint _idCounter = 0;
        private readonly uint _id;

        private IPEndPoint _localEndPoint;

        public KnxIpConnection AddedBy;

        /// <summary>
        /// KNXnet/IP client control endpoint
        /// </summary>
        public IPEndPoint ClientControlEndPoint;

        /// <summary>
        /// KNXnet/IP client data endpoint
        /// </summary>
        public IPEndPoint ClientDataEndPoint;

        /// <summary>
        /// KNXnet/IP connector endpoint addresss
        /// </summary>
        public IPEndPoint RemoteConnectorEndPoint;

        /// <summary>
        /// KNXnet/IP device connection endpoint address
        /// </summary>
        public IPEndPoint RemoteDeviceEndPoint;

        /// <summary>
        /// Channel Id on KNX/IP connection
        /// -1 = special (Init phase)
        /// else valid channel
        /// 
        /// </summary>
        public int Channel = InitPhase;

        /// <summary>
        /// Last use of this tunnelling connections
        /// </summary>
        public System.DateTime LastUse = System.DateTime.UtcNow;

        /// <summary>
        /// Behind NAT
        /// </summary>
        public bool UseNat;

        public ActiveKnxConnection()
        {
            lock (IdCounterLock)
            {
                _id = _idCounter++;
            }
        }

        /// <summary>
        /// The endpoint alone is not unique across reconnects, so the counter value is appended.
        /// </summary>
        public string Id => $"{ClientControlEndPoint}#{_id}";
        public Protocol Protocol { get; set; }
        public bool IsUdp => Protocol == Protocol.Udp;
        public bool IsTcp => Protocol == Protocol.Tcp;

        public IPEndPoint LocalEndPoint
        {
            get { return _localEndPoint; }
            set
            {
                // Stores a copy, so later changes to the caller's endpoint object do not affect
                // this connection. A null value throws.
                _localEndPoint = new IPEndPoint(value.Address, value.Port);
            }
        }

        public override string ToString()
        {
            return
                $"ActiveCon {Id}, {Protocol}, DataEP {ClientDataEndPoint}, ConnectorEP {RemoteConnectorEndPoint}, RemoteEP {RemoteDeviceEndPoint}, Ch# {Channel}, Nat {UseNat}, LastUse {LastUse}";
        }

        /// <summary>
        /// Send KNXnet/IP telegram to client on this connection
        /// </summary>
        /// <param name="telegram"></param>
        /// <param name="localSocket"></param>
        /// <param name="useControlEndpoint"></param>
        public void SendToLocalClient(byte[] telegram, UdpTcpServer localSocket, bool useControlEndpoint)
        {
            // TCP sends on the socket's stream and ignores useControlEndpoint. UDP picks the
            // control or data endpoint, which may be null if it was never set.
            if (IsTcp)
            {
                localSocket.SendTcp(telegram, telegram.Length);
            }
            else
            {
                localSocket.SendUdp(telegram, telegram.Length, useControlEndpoint ? ClientControlEndPoint : ClientDataEndPoint);
            }
        }
    }
}
