using System.Collections.Generic;
using System.Net;

namespace Melvolin.ManagedClient.MelvolinMessages
{
    /// <summary>
    /// Sends one datagram from a UDP socket to the given endpoint; the hub answers with a
    /// <see cref="UdpSendToResponse"/>.
    /// </summary>
    internal sealed class UdpSendToRequest : MelvolinMessageWithSocket
    {
        private readonly IPAddress _ipAddress;
        private readonly ushort _port;
        private readonly byte[] _data;

        public UdpSendToRequest(IPAddress ipAddress, ushort port, byte[] data)
            : base(Opcode.SendUdpToRequest)
        {
            _ipAddress = ipAddress;
            _port = port;
            _data = data;
        }

        protected override void WriteFields(List<byte> data)
        {
            WriteUint16Field(data, _port);
            WriteIpAddressField(data, _ipAddress);
            data.AddRange(_data);
        }

        public override string ToString()
        {
            return $"{base.ToString()}, To={_ipAddress}:{_port}, Data={_data.Length} bytes";
        }
    }
}
