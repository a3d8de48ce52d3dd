/*
 * Builds the request that opens a UDP socket on the site. Nothing is sent until GetBinaryData,
 * which writes the header, the socket left at its default 0, and then the fields below.
 */
using System.Collections.Generic;
using System.Net;

namespace Melvolin.ManagedClient.MelvolinMessages
{
    /// <summary>
    /// Asks the hub to open a UDP socket on the site; sent with socket 0, the hub answers with a
    /// <see cref="UdpServerStartResponse"/> that carries the new socket.
    /// </summary>
    internal sealed class UdpServerStartRequest : MelvolinMessageWithSocket
    {
        private readonly IPAddress _ipAddress;
        private readonly ushort _port;
        private readonly bool _knxIpLocalAck;
        private readonly bool _listenBroadcast;
        private readonly bool _notListenOnLocalAddress;

        /// <summary>
        /// The arguments are stored unchecked; a null ipAddress only fails later in WriteFields,
        /// when GetAddressBytes is called on it.
        /// </summary>
        public UdpServerStartRequest(IPAddress ipAddress, ushort port, bool knxIpLocalAck, bool listenBroadcast,
            bool notListenOnLocalAddress)
            : base(Opcode.StartUdpServerRequest)
        {
            _ipAddress = ipAddress;
            _port = port;
            _knxIpLocalAck = knxIpLocalAck;
            _listenBroadcast = listenBroadcast;
            _notListenOnLocalAddress = notListenOnLocalAddress;
        }

        /// <summary>
        /// The field order must match the hub's layout: port, IP, then three one-byte flags. For an
        /// IPv4 address these are 2 + 1 + 4 + 3 = 10 bytes, which makes a 15-byte frame after the
        /// 5-byte header.
        /// </summary>
        protected override void WriteFields(List<byte> data)
        {
            WriteUint16Field(data, _port);
            WriteIpAddressField(data, _ipAddress);
            WriteBoolField(data, _knxIpLocalAck);
            WriteBoolField(data, _listenBroadcast);
            WriteBoolField(data, _notListenOnLocalAddress);
        }

        public override string ToString()
        {
            return $"{base.ToString()}, IP={_ipAddress}, Port={_port}, KnxIpLocalAck={_knxIpLocalAck}, " +
                   $"ListenBroadcast={_listenBroadcast}, NotListenOnLocalAddress={_notListenOnLocalAddress}";
        }
    }
}
