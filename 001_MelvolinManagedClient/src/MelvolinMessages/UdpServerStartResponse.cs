/*
 * Parses the reply to a UDP server start request: after the base class parses its part, the code
 * reads a 16-bit port and then an IP address, in that order, from one shared position.
 */
using System.Net;

namespace Melvolin.ManagedClient.MelvolinMessages
{
    internal sealed class UdpServerStartResponse : MelvolinMessageWithSocket
    {

        public readonly IPAddress IpAddress;
        public readonly ushort Port;

        public UdpServerStartResponse(byte[] binaryData)
            : base(Opcode.StartUdpServerResponse)
        {
            var nextBytesPos = 0;
            Parse(binaryData, ref nextBytesPos);

            // The port comes before the address in the data, so these two reads must stay in this
            // order.
            Port = ExtractUint16Field(binaryData, ref nextBytesPos);
            IpAddress = ExtractIpAddressField(binaryData, ref nextBytesPos);
        }

        public override string ToString()
        {
            return $"{base.ToString()}, IP={IpAddress}, LocalPort={Port}";
        }
    }
}
