using System.Net;

namespace Melvolin.ManagedClient.MelvolinMessages
{
    /// <summary>
    /// Parsed from a binary message whose opcode must be StartTcpServerResponse; the header's
    /// socket is the listening socket.
    /// </summary>
    internal sealed class TcpServerStartResponse : MelvolinMessageWithSocket
    {
        public readonly IPAddress IpAddress;
        public readonly ushort Port;

        public TcpServerStartResponse(byte[] binaryData)
            : base(Opcode.StartTcpServerResponse)
        {
            var nextBytesPos = 0;
            Parse(binaryData, ref nextBytesPos);

            Port = ExtractUint16Field(binaryData, ref nextBytesPos);
            IpAddress = ExtractIpAddressField(binaryData, ref nextBytesPos);
        }

        public override string ToString()
        {
            return $"{base.ToString()}, IP={IpAddress}, LocalPort={Port}";
        }
    }
}
