using System.Net;

namespace Melvolin.ManagedClient.MelvolinMessages
{
    /// <summary>
    /// Parsed from a binary message whose opcode must be ConnectTcpResponse; the header's socket
    /// is the new socket, and a remote port of 0 means the connect failed.
    /// </summary>
    internal sealed class TcpConnectResponse : MelvolinMessageWithSocket
    {
        public readonly ushort RemotePort;
        public readonly IPAddress RemoteAddress;
        public readonly ushort LocalPort;
        public readonly IPAddress LocalAddress;

        public TcpConnectResponse(byte[] binaryData)
            : base(Opcode.ConnectTcpResponse)
        {
            var nextBytesPos = 0;
            Parse(binaryData, ref nextBytesPos);

            RemotePort = ExtractUint16Field(binaryData, ref nextBytesPos);
            RemoteAddress = ExtractIpAddressField(binaryData, ref nextBytesPos);
            LocalPort = ExtractUint16Field(binaryData, ref nextBytesPos);
            LocalAddress = ExtractIpAddressField(binaryData, ref nextBytesPos);
        }

        public override string ToString()
        {
            return $"{base.ToString()}, Remote={RemoteAddress}:{RemotePort}, Local={LocalAddress}:{LocalPort}";
        }
    }
}
