using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Melvolin.StandIn;
using Xunit;

namespace Melvolin.ManagedClient.Test
{
    /// <summary>
    /// TLS over a relayed TCP connection and HTTP(S) GET in the remote LAN. The site
    /// servers run on 127.0.0.1, reached by the site name webserver.lan that the hub resolves.
    /// </summary>
    [Collection(StandInCollection.Name)]
    public class TlsAndHttpTest
    {
        /// <summary>
        /// Upper bound for each awaited connect, receive and server completion.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly StandInFixture _standIn;

        public TlsAndHttpTest(StandInFixture standIn)
        {
            _standIn = standIn;
        }

        [Fact]
        public async Task TlsConnectionExchangesDataWithTrustedSiteServer()
        {
            using var certificate = IssueSiteCertificate();
            // Port 0 lets the system pick a free port, which Port(site) reads back after Start.
            using var site = new TcpListener(IPAddress.Loopback, 0);
            site.Start();
            var server = ServeTlsAsync(site, certificate, async tls =>
            {
                var name = new byte[5];
                await tls.ReadExactlyAsync(name);
                await tls.WriteAsync(Encoding.ASCII.GetBytes("hello " + Encoding.ASCII.GetString(name)));
                // The server expects exactly five bytes and then end of stream; ReadAsync
                // returning 0 shows the client's CloseAsync arrived as a close with no extra data.
                Assert.Equal(0, await tls.ReadAsync(name));
            });
            using var client = await _standIn.ConnectAsync();
            using var connection = new TlsConnection(client);
            // Payloads are handed over through a blocking collection so the test can take them
            // with a timeout.
            var received = new BlockingCollection<byte[]>();
            connection.DataReceived += (c, data) => received.Add(data);

            await connection.ConnectAsync("webserver.lan", Port(site)).WaitAsync(Wait);
            await connection.SendAsync(Encoding.ASCII.GetBytes("world"));

            Assert.True(received.TryTake(out var answer, Wait));
            Assert.Equal("hello world", Encoding.ASCII.GetString(answer));
            await connection.CloseAsync();
            // Awaiting the server task surfaces any assertion that failed inside the lambda.
            await server.WaitAsync(Wait);
        }

        [Fact]
        public async Task UntrustedServerIsRejectedUnlessCallerSkipsTheCheck()
        {
            using var key = ECDsa.Create();
            using var selfSigned = new CertificateRequest("CN=webserver.lan", key, HashAlgorithmName.SHA256)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            // Reloading from PKCS#12 gives a certificate with a private key that SslStream can use
            // for the server handshake.
            using var certificate = X509CertificateLoader.LoadPkcs12(selfSigned.Export(X509ContentType.Pkcs12), null);
            using var site = new TcpListener(IPAddress.Loopback, 0);
            site.Start();
            // Serves the first attempt, which is refused; its task is not awaited because the
            // handshake fails there as well.
            _ = ServeTlsAsync(site, certificate, tls => Task.CompletedTask);
            using var client = await _standIn.ConnectAsync();

            using (var checking = new TlsConnection(client))
            {
                await Assert.ThrowsAsync<AuthenticationException>(() => checking.ConnectAsync("webserver.lan", Port(site)));
            }
            // A second accept is needed because each ServeTlsAsync call serves only one
            // connection.
            var accepted = ServeTlsAsync(site, certificate, tls => Task.CompletedTask);
            // The false argument turns off the certificate check, so the same self-signed
            // certificate is accepted over the same hub client.
            using var notChecking = new TlsConnection(client, false);
            await notChecking.ConnectAsync("webserver.lan", Port(site));
            await accepted.WaitAsync(Wait);
        }

        [Fact]
        public async Task HttpGetReturnsSitePage()
        {
            using var client = await _standIn.ConnectAsync();
            using var http = new SimpleMelvolinHttpClient(client);

            var body = await http.Get(new Uri($"http://webserver.lan:{_standIn.Server.SiteUri.Port}/status"));

            Assert.Equal("<html><body><h1>Stand-in site</h1><p>/status</p></body></html>", body);
        }

        [Theory]
        [InlineData("5\r\nhello\r\n7\r\n, world\r\n0\r\n\r\n", "hello, world")]
        [InlineData("7\r\nGrüße\r\n0\r\n\r\n", "Grüße")]
        public async Task HttpsGetDecodesChunkedBody(string chunkedBody, string expected)
        {
            using var certificate = IssueSiteCertificate();
            using var site = new TcpListener(IPAddress.Loopback, 0);
            site.Start();
            var server = ServeTlsAsync(site, certificate, async tls =>
            {
                // leaveOpen true keeps the SslStream, which ServeTlsAsync owns, open when the
                // reader is disposed.
                using var reader = new StreamReader(tls, Encoding.ASCII, false, 1024, true);
                Assert.Equal("GET /page?x=1 HTTP/1.0", await reader.ReadLineAsync());
                // No Content-Length is sent; the zero-length chunk ends the body, and the
                // connection closes when the lambda returns.
                await tls.WriteAsync(Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n" + chunkedBody));
            });
            using var client = await _standIn.ConnectAsync();
            using var http = new SimpleMelvolinHttpClient(client);

            // Well within the client's timeout: the close after the server has gone must not wait for it.
            var body = await http.Get(new Uri($"https://webserver.lan:{Port(site)}/page?x=1")).WaitAsync(TimeSpan.FromSeconds(5));

            Assert.Equal(expected, body);
            await server.WaitAsync(Wait);
        }

        [Fact]
        public async Task ServerSideTlsSignalsCloseWhenHandshakeFails()
        {
            using var certificate = IssueSiteCertificate();
            using var client = await _standIn.ConnectAsync();
            using var server = new TcpServer(client);
            var accepted = new TaskCompletionSource<TlsConnection>(TaskCreationOptions.RunContinuationsAsynchronously);
            var received = new BlockingCollection<byte[]>();
            server.OnNewConnection += connection =>
            {
                // Passing a certificate gives this TlsConnection the server role in the handshake.
                var tls = new TlsConnection(connection, certificate);
                tls.DataReceived += (c, data) => received.Add(data);
                accepted.TrySetResult(tls);
            };

            await server.Start(0);
            using var peer = new TcpClient();
            await peer.ConnectAsync(server.LocalEndPoint);
            using var tlsConnection = await accepted.Task.WaitAsync(Wait);
            // the peer leaves before the TLS handshake
            peer.Close();

            Assert.True(received.TryTake(out var closed, Wait));
            // An empty payload is how DataReceived reports the close.
            Assert.Empty(closed);
        }

        [Fact]
        public async Task HttpGetRejectsStatusOtherThan200()
        {
            using var device = new UpnpDeviceStandIn("web");
            device.Start();
            using var client = await _standIn.ConnectAsync();
            using var http = new SimpleMelvolinHttpClient(client);

            await Assert.ThrowsAsync<InvalidDataException>(() => http.Get(new Uri(device.Location, "/missing")));
        }

        private X509Certificate2 IssueSiteCertificate()
        {
            return _standIn.Server.Certificates.Issue("webserver.lan", new[] { "webserver.lan" }, Array.Empty<IPAddress>());
        }

        private static ushort Port(TcpListener listener)
        {
            // Listener ports lie between 0 and 65535, so the cast to ushort loses nothing.
            return (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>
        /// Accepts one connection on the site listener, does the server's TLS handshake and runs
        /// <paramref name="serve"/>; the connection is closed when it returns.
        /// </summary>
        private static async Task ServeTlsAsync(TcpListener site, X509Certificate2 certificate, Func<SslStream, Task> serve)
        {
            // The client and the stream are disposed when serve returns or throws, which closes
            // the connection on the client's side.
            using var peer = await site.AcceptTcpClientAsync();
            using var tls = new SslStream(peer.GetStream());
            await tls.AuthenticateAsServerAsync(certificate);
            await serve(tls);
        }
    }
}
