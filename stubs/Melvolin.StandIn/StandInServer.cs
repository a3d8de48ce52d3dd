// Stand-in for the service's web portal and hub (not the real service), plus a small web page at
// the "remote site". Everything listens on 127.0.0.1 only.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Melvolin.StandIn
{
    /// <summary>
    /// Where the stand-in listens and what it reads.
    /// </summary>
    public sealed class StandInOptions
    {
        /// <summary>HTTPS portal (api/melvolin-client/...); clients find it through server.config.</summary>
        public int PortalPort { get; set; } = 44301;

        /// <summary>WSS hub (/hub), the HubUrl the portal hands out.</summary>
        public int HubPort { get; set; } = 44302;

        /// <summary>Plain HTTP page of the remote site, reached through the hub's relay.</summary>
        public int SitePort { get; set; } = 44303;

        /// <summary>Users, services, access keys and site host names.</summary>
        public string DataFile { get; set; } = Path.Combine(AppContext.BaseDirectory, "standin-data.json");

        /// <summary>
        /// PEM file of the test CA: the file clients name in SSL_CERT_FILE. Defaults to this
        /// process's SSL_CERT_FILE, else /tmp/melvolin-standin/ca.pem.
        /// </summary>
        public string CaFile { get; set; } = Environment.GetEnvironmentVariable("SSL_CERT_FILE") ?? "/tmp/melvolin-standin/ca.pem";

        public LogLevel MinimumLogLevel { get; set; } = LogLevel.Warning;
    }

    /// <summary>
    /// The running stand-in: portal, hub and site page in one Kestrel host on 127.0.0.1.
    /// Start it with <see cref="StartAsync"/>, stop it with DisposeAsync.
    /// </summary>
    public sealed class StandInServer : IAsyncDisposable
    {
        private readonly WebApplication _app;
        private readonly PortalApi _portal;
        private readonly StandInOptions _options;
        private readonly ConcurrentDictionary<HubSession, byte> _sessions = new ConcurrentDictionary<HubSession, byte>();
        private readonly ILogger _log;
        private int _lastClientId;

        private StandInServer(StandInOptions options)
        {
            _options = options;
            Data = StandInData.Load(options.DataFile);
            Certificates = StandInCertificates.LoadOrCreate(options.CaFile);
            _portal = new PortalApi(Data, HubUri);

            var portalCertificate = Certificates.Issue("Melvolin stand-in portal", new[] { "localhost" }, new[] { IPAddress.Loopback });
            // The hub's certificate does not name 127.0.0.1: the client accepts a hub at
            // 127.0.0.1 by its own loopback rule (001 WebSocket/MelvolinServerCertificateValidator.cs).
            var hubCertificate = Certificates.Issue("Melvolin stand-in hub", new[] { "hub.standin.invalid" }, Array.Empty<IPAddress>());

            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                ApplicationName = typeof(StandInServer).Assembly.GetName().Name,
                ContentRootPath = AppContext.BaseDirectory,
            });
            builder.Logging.SetMinimumLevel(options.MinimumLogLevel).AddFilter("Microsoft", LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                kestrel.Listen(IPAddress.Loopback, options.PortalPort, l => Https(l, portalCertificate));
                kestrel.Listen(IPAddress.Loopback, options.HubPort, l => Https(l, hubCertificate));
                kestrel.Listen(IPAddress.Loopback, options.SitePort, l => l.Protocols = HttpProtocols.Http1);
            });
            _app = builder.Build();
            _log = _app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Melvolin.StandIn");
            _app.UseWebSockets();
            _app.Run(ServeAsync);
        }

        /// <summary>The users, services and keys; the portal changes the keys in memory.</summary>
        public StandInData Data { get; }

        /// <summary>The test CA; it can issue more server certificates for the site.</summary>
        public StandInCertificates Certificates { get; }

        /// <summary>Test hook: when false, the hub leaves each hello unanswered.</summary>
        public bool AnswerHello { get; set; } = true;

        /// <summary>The hub sessions still open.</summary>
        public int SessionCount => _sessions.Count;

        public Uri PortalUri => new Uri($"https://127.0.0.1:{_options.PortalPort}/");

        public Uri HubUri => new Uri($"wss://127.0.0.1:{_options.HubPort}/hub");

        public Uri SiteUri => new Uri($"http://127.0.0.1:{_options.SitePort}/");

        public static async Task<StandInServer> StartAsync(StandInOptions options)
        {
            var server = new StandInServer(options);
            await server._app.StartAsync();
            return server;
        }

        /// <summary>
        /// Waits until the process is asked to stop (Ctrl-C).
        /// </summary>
        public Task WaitForShutdownAsync()
        {
            return _app.WaitForShutdownAsync();
        }

        /// <summary>
        /// Test hook: breaks every hub session off without a close handshake.
        /// </summary>
        public void DropAllSessions()
        {
            foreach (var session in _sessions.Keys)
            {
                session.Drop();
            }
        }

        /// <summary>
        /// Test hook: ends every hub session with a disconnect indication carrying
        /// <paramref name="reason"/> (a ClientDisconnectReason number).
        /// </summary>
        public async Task DisconnectAllSessionsAsync(ushort reason)
        {
            await Task.WhenAll(_sessions.Keys.Select(s => s.DisconnectAsync(reason)));
        }

        public async ValueTask DisposeAsync()
        {
            DropAllSessions();
            await _app.StopAsync();
            await _app.DisposeAsync();
            Certificates.Dispose();
        }

        private static void Https(ListenOptions listen, X509Certificate2 certificate)
        {
            listen.Protocols = HttpProtocols.Http1;
            listen.UseHttps(certificate);
        }

        private async Task ServeAsync(HttpContext context)
        {
            var port = context.Connection.LocalPort;
            if (port == _options.PortalPort)
            {
                await ServePortalAsync(context);
            }
            else if (port == _options.HubPort)
            {
                await ServeHubAsync(context);
            }
            else
            {
                context.Response.ContentType = "text/html; charset=utf-8";
                await context.Response.WriteAsync("<html><body><h1>Stand-in site</h1><p>"
                                                  + WebUtility.HtmlEncode(context.Request.Path) + "</p></body></html>");
            }
        }

        private async Task ServePortalAsync(HttpContext context)
        {
            const string prefix = "/api/melvolin-client/";
            var path = context.Request.Path.Value ?? string.Empty;
            JsonObject answer = null;
            if (HttpMethods.IsPost(context.Request.Method) && path.StartsWith(prefix, StringComparison.Ordinal))
            {
                JsonObject request;
                try
                {
                    request = await JsonNode.ParseAsync(context.Request.Body) as JsonObject;
                }
                catch (JsonException)
                {
                    request = null;
                }

                if (request == null)
                {
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    return;
                }

                answer = _portal.Call(path.Substring(prefix.Length), request);
            }

            if (answer == null)
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            _log.LogInformation("portal {Path}: ResponseCode {Code}", path, answer["ResponseCode"]);
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(answer.ToJsonString());
        }

        private async Task ServeHubAsync(HttpContext context)
        {
            if (context.Request.Path != "/hub" || !context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            using var webSocket = await context.WebSockets.AcceptWebSocketAsync();
            var clientId = (byte)(Interlocked.Increment(ref _lastClientId) % 255 + 1);
            var session = new HubSession(webSocket, _portal, Data, clientId, _log, AnswerHello);
            _sessions[session] = 0;
            try
            {
                await session.RunAsync();
            }
            finally
            {
                _sessions.TryRemove(session, out _);
            }
        }
    }
}
