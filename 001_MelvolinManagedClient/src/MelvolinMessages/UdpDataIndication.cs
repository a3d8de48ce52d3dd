using System.Net;

namespace Melvolin.ManagedClient.MelvolinMessages
{
    /// <summary>
    /// Parsed from a binary message whose opcode must be ReceiveUdpDataIndication: a datagram
    /// received on a UDP socket and its sender.
    /// </summary>
    internal sealed class UdpDataIndication : MelvolinMessageWithSocket
    {
        public readonly ushort RemotePort;
        public readonly IPAddress RemoteAddress;
        public readonly byte[] Data;

        public UdpDataIndication(byte[] binaryData)
            : base(Opcode.ReceiveUdpDataIndication)
        {
            var nextBytesPos = 0;
            Parse(binaryData, ref nextBytesPos);

            RemotePort = ExtractUint16Field(binaryData, ref nextBytesPos);
            RemoteAddress = ExtractIpAddressField(binaryData, ref nextBytesPos);
            Data = ExtractRemainingData(binaryData, ref nextBytesPos);
        }

        public override string ToString()
        {
            return $"{base.ToString()}, From={RemoteAddress}:{RemotePort}, Data={Data.Length} bytes";
        }
    }
}
