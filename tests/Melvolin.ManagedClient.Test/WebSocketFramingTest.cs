/*
 * Checks the hub WebSocket framing from both sides: frames from WebSocketFrameWriter are decoded
 * by the test's own DecodeFrame, and frames built by EncodeFrame are fed to WebSocketFrameReader,
 * so neither side is checked only against itself. The loopback tests run WebSocketClient and
 * HubConnection against a System.Net.WebSockets server. AcceptWebSocketAsync performs the TLS
 * handshake with a certificate from CreateCaAndServerCertificate, answers the upgrade request by
 * hand and wraps the SslStream. Payloads are random, so a byte that is dropped, shifted or masked
 * wrongly fails the comparison.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Melvolin.ManagedClient.Internal;
using Melvolin.ManagedClient.WebSocket;
using Melvolin.ManagedClient.WebSocket.Common;
using Melvolin.ManagedClient.WebSocket.Events;
using Xunit;
using SysWebSocket = System.Net.WebSockets.WebSocket;
using SysWebSocketCreationOptions = System.Net.WebSockets.WebSocketCreationOptions;
using SysWebSocketMessageType = System.Net.WebSockets.WebSocketMessageType;
using SysWebSocketCloseStatus = System.Net.WebSockets.WebSocketCloseStatus;

namespace Melvolin.ManagedClient.Test
{
    /// <summary>
    /// RFC 6455 framing of the hub WebSocket: the frame writer and reader as WebSocketClient calls
    /// them, and WebSocketClient itself against a loopback wss server (ephemeral port on 127.0.0.1).
    /// </summary>
    public class WebSocketFramingTest
    {
        /// <summary>
        /// Each case uses a different length encoding: 125 fits the 7-bit field, 126 needs the
        /// 16-bit extended length, and 65536 exceeds ushort.MaxValue and needs the 64-bit one.
        /// </summary>
        [Theory]
        [InlineData(125, false)]
        [InlineData(126, true)]
        [InlineData(65536, false)]
        public async Task WrittenFrameDecodesToSamePayload(int length, bool isLastFrame)
        {
            byte[] payload = RandomBytes(length);
            var stream = new MemoryStream();

            await new WebSocketFrameWriter(stream, CancellationToken.None).WriteAsync(WebSocketOpCode.BinaryFrame, payload, isLastFrame);

            var (fin, opCode, maskKey, decoded) = DecodeFrame(stream.ToArray());
            Assert.Equal(isLastFrame, fin);
            Assert.Equal(WebSocketOpCode.BinaryFrame, opCode);
            // RFC 6455 requires frames sent from client to server to be masked, so a key must be
            // present.
            Assert.NotNull(maskKey);
            Assert.Equal(payload, decoded);
            // Example: length 126 gives field 126 followed by two length bytes; 65536 gives 127
            // followed by eight.
            int expectedLengthField = length <= 125 ? length : length <= ushort.MaxValue ? 126 : 127;
            Assert.Equal(expectedLengthField, stream.ToArray()[1] & 0x7F);
        }

        [Fact]
        public async Task EachWrittenFrameHasAFreshMaskKey()
        {
            var stream = new MemoryStream();
            var writer = new WebSocketFrameWriter(stream, CancellationToken.None);
            byte[] payload = Encoding.ASCII.GetBytes("same payload");

            await writer.WriteAsync(WebSocketOpCode.Ping, payload, true);
            // The stream length after the first write marks where the second frame starts.
            int firstLength = (int)stream.Length;
            await writer.WriteAsync(WebSocketOpCode.Ping, payload, true);

            byte[] written = stream.ToArray();
            var first = DecodeFrame(written.Take(firstLength).ToArray());
            var second = DecodeFrame(written.Skip(firstLength).ToArray());
            Assert.Equal(payload, second.Payload);
            // Both frames carry the same payload, so only the key can make their masked bytes
            // differ.
            Assert.NotEqual(first.MaskKey, second.MaskKey);
        }

        /// <summary>
        /// Covers unmasked and masked input, a frame without FIN, and each length form: 5 inline,
        /// 300 in 16 bits and 70000 in 64 bits.
        /// </summary>
        [Theory]
        [InlineData(false, true, 5)]
        [InlineData(true, true, 5)]
        [InlineData(true, false, 300)]
        [InlineData(true, true, 70000)]
        public async Task ReadFrameGivesSameFields(bool masked, bool fin, int length)
        {
            byte[] payload = RandomBytes(length);
            // A random four-byte key when masked; otherwise null, so EncodeFrame leaves the mask
            // bit clear.
            byte[] frame = EncodeFrame(fin, WebSocketOpCode.BinaryFrame, payload, masked ? RandomBytes(4) : null);

            WebSocketFrame read = await new WebSocketFrameReader(CancellationToken.None).ReadAsync(new MemoryStream(frame), null);

            Assert.Equal(fin, read.IsFinBitSet);
            Assert.Equal(WebSocketOpCode.BinaryFrame, read.OpCode);
            // DecodedPayload must equal the original bytes whether or not a key was applied.
            Assert.Equal(payload, read.DecodedPayload);
        }

        [Theory]
        [InlineData(1)]   // inside the header
        [InlineData(3)]   // inside the extended length
        [InlineData(200)] // inside the payload
        public async Task StreamThatEndsGivesNull(int bytesBeforeEnd)
        {
            byte[] frame = EncodeFrame(true, WebSocketOpCode.BinaryFrame, RandomBytes(300), RandomBytes(4));

            var reader = new WebSocketFrameReader(CancellationToken.None);
            // The MemoryStream exposes only the first bytesBeforeEnd bytes, so the reader reaches
            // end of stream mid-frame and must return null rather than a partial frame.
            Assert.Null(await reader.ReadAsync(new MemoryStream(frame, 0, bytesBeforeEnd), null));
        }

        [Fact]
        public async Task ClientExchangesFramesWithLoopbackServer()
        {
            // One token bounds the whole exchange: the accept, the reads and every wait below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var (caPublic, serverCert) = CreateCaAndServerCertificate();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                Task<SysWebSocket> serverTask = AcceptWebSocketAsync(listener, serverCert, cts.Token);
                // The client is given only caPublic, the root that signed the server certificate.
                var client = new WebSocketClient(cts.Token, caPublic);
                var received = new TaskCompletionSource<byte[]>();
                var closed = new TaskCompletionSource<ConnectionCloseEventArgs>();
                client.BinaryFrame += (s, e) => received.TrySetResult(e.Payload);
                client.ConnectionClose += (s, e) => closed.TrySetResult(e);

                await client.OpenAsync(new Uri($"wss://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/hub"));
                using SysWebSocket server = await serverTask;

                // 70000 bytes forces the 64-bit length form, and the server reads it back in
                // 8192-byte chunks.
                byte[] toServer = RandomBytes(70000);
                await client.SendAsync(toServer);
                var buffer = new MemoryStream();
                var chunk = new byte[8192];
                System.Net.WebSockets.WebSocketReceiveResult result;
                do
                {
                    result = await server.ReceiveAsync(chunk, cts.Token);
                    buffer.Write(chunk, 0, result.Count);
                }
                while (!result.EndOfMessage);
                Assert.Equal(SysWebSocketMessageType.Binary, result.MessageType);
                Assert.Equal(toServer, buffer.ToArray());

                byte[] toClient = RandomBytes(300);
                await server.SendAsync(toClient, SysWebSocketMessageType.Binary, true, cts.Token);
                Assert.Equal(toClient, await received.Task.WaitAsync(cts.Token));

                // EndpointUnavailable is status 1001, which RFC 6455 calls going away; the client
                // must report it as GoingAway and keep the reason text.
                await server.CloseOutputAsync(SysWebSocketCloseStatus.EndpointUnavailable, "bye", cts.Token);
                ConnectionCloseEventArgs closeArgs = await closed.Task.WaitAsync(cts.Token);
                Assert.Equal(WebSocketCloseCode.GoingAway, closeArgs.Code);
                Assert.Equal("bye", closeArgs.Reason);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public async Task FrameSentWithHandshakeResponseIsReceived()
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var (caPublic, serverCert) = CreateCaAndServerCertificate();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                byte[] toClient = RandomBytes(300);
                // The unmasked frame goes out in the same write as the 101 response, so it can
                // arrive in the same read as the header.
                Task<SysWebSocket> serverTask = AcceptWebSocketAsync(listener, serverCert, cts.Token,
                    EncodeFrame(true, WebSocketOpCode.BinaryFrame, toClient, null));
                var client = new WebSocketClient(cts.Token, caPublic);
                var received = new TaskCompletionSource<byte[]>();
                client.BinaryFrame += (s, e) => received.TrySetResult(e.Payload);

                await client.OpenAsync(new Uri($"wss://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/hub"));
                using SysWebSocket server = await serverTask;

                // Passing shows the client kept the bytes that followed the header and handed them
                // on as a frame instead of dropping them.
                Assert.Equal(toClient, await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public async Task HubConnectionTrustsTheHubCaItIsGiven()
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var (caPublic, serverCert) = CreateCaAndServerCertificate();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                Task<SysWebSocket> serverTask = AcceptWebSocketAsync(listener, serverCert, cts.Token);
                var hub = new HubConnection(caPublic, cts.Token, TimeSpan.FromMinutes(1), Logging.GetLogger(typeof(WebSocketFramingTest)));

                await hub.ConnectAsync(new Uri($"wss://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/hub"), TimeSpan.FromSeconds(10), null);
                using SysWebSocket server = await serverTask;

                // Open state shows the certificate was accepted through the given CA and the
                // upgrade completed.
                Assert.Equal(System.Net.WebSockets.WebSocketState.Open, hub.State);
                hub.Dispose();
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void CertificateNamingAnIpv6AddressMatchesThatAddress()
        {
            var (caPublic, serverCert) = CreateCaAndServerCertificate(IPAddress.Parse("fd00::5"));
            var validator = new MelvolinServerCertificateValidator(caPublic, new Uri("wss://[fd00::5]:44302/hub"));

            // The errors are passed as though the platform rejected both the name and the chain,
            // so true must come from the validator's own check against caPublic and the IPv6
            // address fd00::5.
            Assert.True(validator.CheckForMelvolinBasedServerCertificate(serverCert,
                SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateChainErrors));
        }

        private static async Task<SysWebSocket> AcceptWebSocketAsync(TcpListener listener, X509Certificate2 serverCert, CancellationToken token, byte[] firstFrame = null)
        {
            // The token cancels the accept if the client never connects.
            TcpClient tcp = await listener.AcceptTcpClientAsync(token);
            var ssl = new SslStream(tcp.GetStream());
            await ssl.AuthenticateAsServerAsync(serverCert);
            string request = await HttpHelper.ReadHttpHeader(ssl);
            // The line match stops before the newline but keeps the carriage return, which Trim
            // removes.
            string key = Regex.Match(request, "Sec-WebSocket-Key: (.*)").Groups[1].Value.Trim();
            // Sec-WebSocket-Accept is the Base64 SHA-1 hash of the key joined with the fixed GUID
            // from RFC 6455.
            string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            byte[] response = Encoding.ASCII.GetBytes(
                "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                $"Sec-WebSocket-Accept: {accept}\r\n\r\n");
            // Header and optional first frame go out in one write, which
            // FrameSentWithHandshakeResponseIsReceived relies on.
            await ssl.WriteAsync(response.Concat(firstFrame ?? Array.Empty<byte>()).ToArray(), token);
            // The framework socket takes over the SslStream in the server role; a zero
            // KeepAliveInterval sends no pings, so only the test's own frames cross the wire.
            return SysWebSocket.CreateFromStream(ssl, new SysWebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.Zero });
        }

        private static (X509Certificate2 CaPublic, X509Certificate2 ServerCert) CreateCaAndServerCertificate(IPAddress address = null)
        {
            using RSA caKey = RSA.Create(2048);
            var caRequest = new CertificateRequest("CN=Framing Test Root", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Basic constraints mark the root as a CA, and key usage lets it sign certificates,
            // both of which chain building checks.
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
            using X509Certificate2 ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));

            RSA serverKey = RSA.Create(2048);
            var serverRequest = new CertificateRequest("CN=127.0.0.1", serverKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            // Loopback by default, or the address given, so the certificate matches the host by
            // IP.
            san.AddIpAddress(address ?? IPAddress.Loopback);
            serverRequest.CertificateExtensions.Add(san.Build());
            using X509Certificate2 serverPublic = serverRequest.Create(ca, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(1), RandomBytes(8));
            // Reloading the root from RawData returns it without its private key, while the server
            // certificate gets its key attached for the handshake.
            return (X509CertificateLoader.LoadCertificate(ca.RawData), serverPublic.CopyWithPrivateKey(serverKey));
        }

        /// <summary>Builds a frame by RFC 6455 section 5.2; masked when a key is given.</summary>
        private static byte[] EncodeFrame(bool fin, WebSocketOpCode opCode, byte[] payload, byte[] maskKey)
        {
            var frame = new MemoryStream();
            // Byte 0 holds FIN in the top bit and the opcode in the low four bits.
            frame.WriteByte((byte)((fin ? 0x80 : 0) | (int)opCode));
            byte maskBit = (byte)(maskKey != null ? 0x80 : 0);
            byte[] extended = Array.Empty<byte>();
            if (payload.Length <= 125)
            {
                frame.WriteByte((byte)(maskBit | payload.Length));
            }
            else if (payload.Length <= ushort.MaxValue)
            {
                frame.WriteByte((byte)(maskBit | 126));
                extended = new byte[2];
                // Example: 300 is written as length code 126 followed by 0x01 0x2C, big-endian.
                BinaryPrimitives.WriteUInt16BigEndian(extended, (ushort)payload.Length);
            }
            else
            {
                frame.WriteByte((byte)(maskBit | 127));
                extended = new byte[8];
                BinaryPrimitives.WriteUInt64BigEndian(extended, (ulong)payload.Length);
            }
            frame.Write(extended);
            frame.Write(maskKey ?? Array.Empty<byte>());
            // Payload byte i is XORed with key byte i mod 4; with no key the bytes are copied
            // unchanged.
            frame.Write(payload.Select((b, i) => maskKey == null ? b : (byte)(b ^ maskKey[i % 4])).ToArray());
            return frame.ToArray();
        }

        /// <summary>Decodes one whole frame by RFC 6455 section 5.2; MaskKey is null when unmasked.</summary>
        private static (bool Fin, WebSocketOpCode OpCode, byte[] MaskKey, byte[] Payload) DecodeFrame(byte[] frame)
        {
            int offset = 2;
            long length = frame[1] & 0x7F;
            if (length == 126)
            {
                length = BinaryPrimitives.ReadUInt16BigEndian(frame.AsSpan(2));
                offset += 2;
            }
            else if (length == 127)
            {
                length = (long)BinaryPrimitives.ReadUInt64BigEndian(frame.AsSpan(2));
                // Example: 65536 bytes with a mask gives 2 + 8 + 4 = 14 header bytes before the
                // payload.
                offset += 8;
            }
            byte[] maskKey = null;
            if ((frame[1] & 0x80) != 0)
            {
                maskKey = frame.AsSpan(offset, 4).ToArray();
                offset += 4;
            }
            // The frame must end exactly where the payload ends, so trailing or missing bytes fail
            // here.
            Assert.Equal(offset + length, frame.Length);
            byte[] payload = frame.Skip(offset).Select((b, i) => maskKey == null ? b : (byte)(b ^ maskKey[i % 4])).ToArray();
            return ((frame[0] & 0x80) != 0, (WebSocketOpCode)(frame[0] & 0x0F), maskKey, payload);
        }

        private static byte[] RandomBytes(int length)
        {
            return RandomNumberGenerator.GetBytes(length);
        }
    }
}
