/*
 * Builds hub telegrams byte by byte with Bytes and checks what MelvolinMessage.Parse makes of
 * them, then checks the bytes that requests write. In every telegram shown, the first three bytes
 * are opcode, client id and message id, and socket messages follow them with a two-byte big-endian
 * socket. Ports take two big-endian bytes, strings a two-byte length, and IP addresses a one-byte
 * length of 4 or 16. Parse returns null for a telegram it cannot read completely, and also for a
 * request opcode.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Melvolin.ManagedClient.MelvolinMessages;
using Xunit;

namespace Melvolin.ManagedClient.Test
{
    /// <summary>
    /// Hub messages against the wire format documented on MelvolinMessage: telegrams written here
    /// byte by byte are read by MelvolinMessage.Parse, and requests serialize to the documented bytes.
    /// </summary>
    public class MelvolinMessagesTest
    {
        [Fact]
        public void Parse_ReadsSessionMessages()
        {
            // opcode, client id, message id | status | keepalive | "1.2" | "9" | 2 capabilities
            var hello = Assert.IsType<ClientHelloResponse>(MelvolinMessage.Parse(Bytes(
                0x02, 7, 5, 0, 0, 0, 30, 0, 3, "1.2", 0, 1, "9", 2, 4, 2)));
            Assert.Equal(7, hello.ClientId);
            Assert.Equal(5, hello.MessageId);
            Assert.Equal(ClientStatus.Success, hello.Status);
            // The keepalive bytes 0, 30 read big-endian as 30.
            Assert.Equal(30, hello.KeepaliveInterval);
            Assert.Equal("1.2", hello.HubVersion);
            Assert.Equal("9", hello.ServiceVersion);
            // After the versions, a one-byte count of 2 is followed by one byte per capability, 4
            // and 2.
            Assert.Equal(new[] { ServiceCapability.UnconfirmedTcpSend, ServiceCapability.VpnServer }, hello.ServiceCapabilities);

            var disconnect = Assert.IsType<ClientDisconnectIndication>(MelvolinMessage.Parse(Bytes(0x03, 7, 0, 0x02, 0x00)));
            Assert.Equal(ClientDisconnectReason.LicenseRestrictionTime, disconnect.DisconnectReason);

            var v6 = IPAddress.Parse("fe80::1");
            var lookup = Assert.IsType<GetHostByNameResponse>(MelvolinMessage.Parse(Bytes(
                0x05, 7, 9, 2, 4, 192, 168, 1, 20, 16, v6.GetAddressBytes())));
            // A one-byte count of 2 comes before the addresses, and each address is led by its own
            // length: 4 for IPv4, 16 for IPv6.
            Assert.Equal(new[] { IPAddress.Parse("192.168.1.20"), v6 }, lookup.IpAddresses);
        }

        [Fact]
        public void Parse_ReadsSocketMessages()
        {
            // opcode, client id, message id, socket (2) | remotePort, remoteIp, localPort, localIp
            var connect = Assert.IsType<TcpConnectResponse>(MelvolinMessage.Parse(Bytes(
                0x11, 7, 3, 0x01, 0x02, 0x0E, 0x57, 4, 10, 0, 0, 5, 0xC0, 0x01, 4, 10, 0, 0, 1)));
            // The socket bytes 0x01, 0x02 read as 0x0102.
            Assert.Equal(0x0102, connect.Socket);
            // 0x0E57 is 14 * 256 + 87 = 3671.
            Assert.Equal(3671, connect.RemotePort);
            Assert.Equal(IPAddress.Parse("10.0.0.5"), connect.RemoteAddress);
            // 0xC001 is 49152 + 1 = 49153.
            Assert.Equal(49153, connect.LocalPort);
            Assert.Equal(IPAddress.Parse("10.0.0.1"), connect.LocalAddress);

            var tcpStart = Assert.IsType<TcpServerStartResponse>(MelvolinMessage.Parse(Bytes(
                0x13, 7, 4, 0, 9, 0x00, 0x50, 4, 0, 0, 0, 0)));
            Assert.Equal(9, tcpStart.Socket);
            Assert.Equal(80, tcpStart.Port);
            // An address of four zero bytes reads as IPAddress.Any.
            Assert.Equal(IPAddress.Any, tcpStart.IpAddress);

            // listening socket 9 | acceptedSocket 10, localPort 80, localIp, remotePort, remoteIp
            var accept = Assert.IsType<TcpServerConnectionIndication>(MelvolinMessage.Parse(Bytes(
                0x14, 7, 0, 0, 9, 0, 10, 0x00, 0x50, 4, 10, 0, 0, 1, 0x30, 0x39, 4, 10, 0, 0, 8)));
            Assert.Equal(9, accept.Socket);
            // The listening socket comes first and the accepted socket second, two bytes each.
            Assert.Equal(10, accept.AcceptedSocket);
            Assert.Equal(80, accept.LocalPort);
            Assert.Equal(IPAddress.Parse("10.0.0.1"), accept.LocalAddress);
            // 0x3039 is 48 * 256 + 57 = 12345.
            Assert.Equal(12345, accept.RemotePort);
            Assert.Equal(IPAddress.Parse("10.0.0.8"), accept.RemoteAddress);

            var udpStart = Assert.IsType<UdpServerStartResponse>(MelvolinMessage.Parse(Bytes(
                0x21, 7, 6, 0, 11, 0x0E, 0x57, 4, 10, 0, 0, 1)));
            Assert.Equal(11, udpStart.Socket);
            Assert.Equal(3671, udpStart.Port);
            Assert.Equal(IPAddress.Parse("10.0.0.1"), udpStart.IpAddress);

            var udpData = Assert.IsType<UdpDataIndication>(MelvolinMessage.Parse(Bytes(
                0x24, 7, 0, 0, 11, 0x0E, 0x57, 4, 10, 0, 0, 8, 0xAA, 0xBB)));
            Assert.Equal(11, udpData.Socket);
            Assert.Equal(new IPEndPoint(IPAddress.Parse("10.0.0.8"), 3671), new IPEndPoint(udpData.RemoteAddress, udpData.RemotePort));
            // Whatever follows the remote address is the datagram.
            Assert.Equal(new byte[] { 0xAA, 0xBB }, udpData.Data);

            var tcpData = Assert.IsType<TcpDataIndication>(MelvolinMessage.Parse(Bytes(0x17, 7, 0, 0, 10, 1, 2, 3)));
            Assert.Equal(10, tcpData.Socket);
            // Everything after the socket is payload, with no length field.
            Assert.Equal(new byte[] { 1, 2, 3 }, tcpData.Payload);
        }

        [Theory]
        [InlineData(0x16, typeof(TcpSendResponse))]
        [InlineData(0x23, typeof(UdpSendToResponse))]
        [InlineData(0x31, typeof(CloseSocketResponse))]
        [InlineData(0x32, typeof(CloseSocketIndication))]
        public void Parse_ReadsSocketHeaderOfFieldlessMessages(byte opcode, Type expectedType)
        {
            // The socket bytes 0x01, 0x00 read big-endian as 256.
            var msg = MelvolinMessage.Parse(Bytes(opcode, 7, 12, 0x01, 0x00));

            Assert.IsType(expectedType, msg);
            Assert.Equal(12, msg.MessageId);
            // The cast expects all four types to derive from MelvolinMessageWithSocket.
            Assert.Equal(256, ((MelvolinMessageWithSocket)msg).Socket);
        }

        [Theory]
        [InlineData(new byte[0])]
        [InlineData(new byte[] { 0x02, 7 })]                             // header cut short
        [InlineData(new byte[] { 0x7F, 7, 1, 0, 0 })]                    // unknown opcode
        [InlineData(new byte[] { 0x10, 7, 1, 0, 0 })]                    // a request is never received
        [InlineData(new byte[] { 0x31, 7, 1, 0 })]                       // socket field cut short
        [InlineData(new byte[] { 0x02, 7, 1, 0, 0, 0, 30, 0, 9, 0x31 })] // string longer than the telegram
        [InlineData(new byte[] { 0x21, 7, 1, 0, 1, 0, 80, 5, 1, 2, 3, 4, 5 })] // IP length neither 4 nor 16
        [InlineData(new byte[] { 0x05, 7, 1, 2, 4, 10, 0, 0, 1 })]       // fewer addresses than counted
        public void Parse_ReturnsNullForBadTelegram(byte[] telegram)
        {
            // Bad input yields null rather than an exception.
            Assert.Null(MelvolinMessage.Parse(telegram));
        }

        [Fact]
        public void GetBinaryData_WritesDocumentedBytes()
        {
            var hello = new ClientHelloRequest("ua", "S1", "t") { ClientId = 0, MessageId = 1 };
            // The three constructor strings are written in constructor order, each led by a
            // two-byte length, and client id 0 is written as given.
            Assert.Equal(Bytes(0x01, 0, 1, 0, 2, "ua", 0, 2, "S1", 0, 1, "t"), hello.GetBinaryData());

            var udpStart = new UdpServerStartRequest(IPAddress.Parse("0.0.0.0"), 3671, false, true, true)
            {
                ClientId = 7, MessageId = 2,
            };
            // The socket is 0, 0 because none is assigned yet, and after the address come three
            // flag bytes 0, 1, 1 for false, true, true.
            Assert.Equal(Bytes(0x20, 7, 2, 0, 0, 0x0E, 0x57, 4, 0, 0, 0, 0, 0, 1, 1), udpStart.GetBinaryData());

            var v6 = IPAddress.Parse("fe80::1");
            var connect = new TcpConnectRequest(v6, 80) { ClientId = 7, MessageId = 3 };
            // The IPv6 address follows port bytes 0, 80 and is led by its length 16.
            Assert.Equal(Bytes(0x10, 7, 3, 0, 0, 0, 80, 16, v6.GetAddressBytes()), connect.GetBinaryData());

            // Socket is set just before sending, after construction; the bytes follow it.
            var send = new TcpSendRequest(new byte[] { 9, 8, 7 }) { ClientId = 7, MessageId = 4 };
            send.Socket = 0x0203;
            // 0x0203 is written high byte first as 0x02, 0x03, then the payload follows unchanged.
            Assert.Equal(Bytes(0x15, 7, 4, 0x02, 0x03, 9, 8, 7), send.GetBinaryData());
        }

        /// <summary>
        /// Concatenates telegram parts: an int is one byte, a string its UTF-8 bytes (the test writes
        /// the length field itself), a byte array as it is.
        /// </summary>
        private static byte[] Bytes(params object[] parts)
        {
            var data = new List<byte>();
            foreach (var part in parts)
            {
                switch (part)
                {
                    // Integer literals arrive boxed as int, and the checked cast throws
                    // OverflowException for values outside 0 to 255.
                    case int b: data.Add(checked((byte)b)); break;
                    // A byte, such as the theory's opcode parameter, is added as it is.
                    case byte b: data.Add(b); break;
                    case string s: data.AddRange(Encoding.UTF8.GetBytes(s)); break;
                    case byte[] a: data.AddRange(a); break;
                }
            }

            return data.ToArray();
        }
    }
}
