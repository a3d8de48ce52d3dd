/*
 * Decodes a hub notice that a listening socket accepted a connection. The base Parse reads the
 * header up to the socket, then each field is read at a shared position that every extract
 * advances; a short telegram throws, and MelvolinMessage.Parse then returns null.
 */
using System.Net;

namespace Melvolin.ManagedClient.MelvolinMessages
{
    /// <summary>
    /// Parsed from a binary message whose opcode must be AcceptTcpConnectionIndication; the
    /// header's socket is the listening socket, AcceptedSocket the one of the new connection.
    /// </summary>
    internal sealed class TcpServerConnectionIndication : MelvolinMessageWithSocket
    {
        public readonly ushort AcceptedSocket;
        public readonly ushort LocalPort;
        public readonly IPAddress LocalAddress;
        public readonly ushort RemotePort;
        public readonly IPAddress RemoteAddress;

        public TcpServerConnectionIndication(byte[] binaryData)
            : base(Opcode.AcceptTcpConnectionIndication)
        {
            var nextBytesPos = 0;
            Parse(binaryData, ref nextBytesPos);

            // Fields must be read in wire order, where local comes before remote;
            // TcpConnectResponse uses the opposite order.
            AcceptedSocket = ExtractUint16Field(binaryData, ref nextBytesPos);
            LocalPort = ExtractUint16Field(binaryData, ref nextBytesPos);
            // Any address length byte other than 4 or 16 throws.
            LocalAddress = ExtractIpAddressField(binaryData, ref nextBytesPos);
            RemotePort = ExtractUint16Field(binaryData, ref nextBytesPos);
            RemoteAddress = ExtractIpAddressField(binaryData, ref nextBytesPos);
        }

        public override string ToString()
        {
            return $"{base.ToString()}, AcceptedSocket #{AcceptedSocket}, Local={LocalAddress}:{LocalPort}, " +
                   $"Remote={RemoteAddress}:{RemotePort}";
        }
    }
}
