// Stand-in for a UPnP root device in the remote LAN (e.g. a router or media box). It answers SSDP
// M-SEARCH requests received on 239.255.255.250:1900 through 127.0.0.1 with a LOCATION header and
// serves its device description over HTTP on 127.0.0.1. It is not a real device: see README.md.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Melvolin.StandIn
{
    /// <summary>
    /// A UPnP root device on loopback: SSDP search answers plus an HTTP server for its description.
    /// </summary>
    public sealed class UpnpDeviceStandIn : IDisposable
    {
        private static readonly IPAddress SsdpGroup = IPAddress.Parse("239.255.255.250");
        private const int SsdpPort = 1900;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly int _httpPort;
        private Socket _ssdpSocket;
        private TcpListener _httpListener;

        /// <summary>
        /// Creates the device; <see cref="Start"/> opens its sockets.
        /// </summary>
        /// <param name="friendlyName">name given in the description</param>
        /// <param name="httpPort">port of the description server on 127.0.0.1, 0 for any free one</param>
        public UpnpDeviceStandIn(string friendlyName, int httpPort = 0)
        {
            FriendlyName = friendlyName;
            _httpPort = httpPort;
            Udn = "uuid:" + Guid.NewGuid();
        }

        /// <summary>Name given in the description.</summary>
        public string FriendlyName { get; }

        /// <summary>Unique device name (uuid:...).</summary>
        public string Udn { get; }

        /// <summary>URL of the device description, sent as LOCATION.</summary>
        public Uri Location => new Uri($"http://127.0.0.1:{((IPEndPoint)_httpListener.LocalEndpoint).Port}/description.xml");

        /// <summary>
        /// Starts the description server and joins the SSDP group on 127.0.0.1.
        /// </summary>
        public void Start()
        {
            _httpListener = new TcpListener(IPAddress.Loopback, _httpPort);
            _httpListener.Start();
            _ssdpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _ssdpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _ssdpSocket.Bind(new IPEndPoint(SsdpGroup, SsdpPort));
            _ssdpSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(SsdpGroup, IPAddress.Loopback));
            _ssdpSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Loopback.GetAddressBytes());
            _ = Task.Run(SsdpLoop);
            _ = Task.Run(HttpLoop);
        }

        /// <summary>
        /// Closes both sockets.
        /// </summary>
        public void Stop()
        {
            _stop.Cancel();
            _ssdpSocket?.Dispose();
            _httpListener?.Stop();
        }

        /// <inheritdoc />
        public void Dispose()
        {
            Stop();
        }

        private async Task SsdpLoop()
        {
            var buffer = new byte[2048];
            while (!_stop.IsCancellationRequested)
            {
                SocketReceiveFromResult received;
                try
                {
                    received = await _ssdpSocket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), _stop.Token);
                }
                catch (Exception) when (_stop.IsCancellationRequested)
                {
                    return;
                }
                var request = Encoding.UTF8.GetString(buffer, 0, received.ReceivedBytes);
                var st = HeaderValue(request, "ST");
                if (!request.StartsWith("M-SEARCH * HTTP/1.1", StringComparison.Ordinal)
                    || HeaderValue(request, "MAN") != "\"ssdp:discover\""
                    || (st != "ssdp:all" && st != "upnp:rootdevice" && st != Udn))
                {
                    continue;
                }
                var response = "HTTP/1.1 200 OK\r\n"
                               + "CACHE-CONTROL: max-age=1800\r\n"
                               + "EXT:\r\n"
                               + $"LOCATION: {Location}\r\n"
                               + "SERVER: Linux/1.0 UPnP/1.0 Melvolin.StandIn/1.0\r\n"
                               + $"ST: {st}\r\n"
                               + $"USN: {Udn}{(st == Udn ? "" : "::" + st)}\r\n"
                               + "\r\n";
                await _ssdpSocket.SendToAsync(Encoding.UTF8.GetBytes(response), SocketFlags.None, received.RemoteEndPoint);
            }
        }

        /// <summary>
        /// Value of the first header line with this name (case-insensitive), or null.
        /// </summary>
        private static string HeaderValue(string message, string name)
        {
            foreach (var line in message.Split("\r\n"))
            {
                var colon = line.IndexOf(':');
                if (colon > 0 && string.Equals(line.Substring(0, colon).Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(colon + 1).Trim();
                }
            }
            return null;
        }

        private async Task HttpLoop()
        {
            while (!_stop.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await _httpListener.AcceptTcpClientAsync(_stop.Token);
                }
                catch (Exception) when (_stop.IsCancellationRequested)
                {
                    return;
                }
                _ = Task.Run(() => ServeHttp(client));
            }
        }

        /// <summary>
        /// Reads one request and answers it with the description, the presentation page or 404,
        /// then closes the connection.
        /// </summary>
        private async Task ServeHttp(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var request = new StringBuilder();
                    var buffer = new byte[1024];
                    while (!request.ToString().Contains("\r\n\r\n"))
                    {
                        var count = await stream.ReadAsync(buffer, _stop.Token);
                        if (count == 0)
                        {
                            return;
                        }
                        request.Append(Encoding.ASCII.GetString(buffer, 0, count));
                    }
                    var requestLine = request.ToString().Split("\r\n")[0].Split(' ');
                    string status = "200 OK", body;
                    if (requestLine[0] != "GET")
                    {
                        status = "405 Method Not Allowed";
                        body = string.Empty;
                    }
                    else if (requestLine.Length > 1 && requestLine[1] == "/description.xml")
                    {
                        body = Description();
                    }
                    else
                    {
                        status = "404 Not Found";
                        body = string.Empty;
                    }
                    var bodyBytes = Encoding.UTF8.GetBytes(body);
                    var header = $"HTTP/1.0 {status}\r\nContent-Type: text/xml; charset=\"utf-8\"\r\nContent-Length: {bodyBytes.Length}\r\nConnection: close\r\n\r\n";
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(header), _stop.Token);
                    await stream.WriteAsync(bodyBytes, _stop.Token);
                }
                catch (Exception)
                {
                    // The peer went away or the device stopped: nothing left to answer.
                }
            }
        }

        private string Description()
        {
            return "<?xml version=\"1.0\"?>\r\n"
                   + "<root xmlns=\"urn:schemas-upnp-org:device-1-0\">\r\n"
                   + "<specVersion><major>1</major><minor>0</minor></specVersion>\r\n"
                   + "<device>\r\n"
                   + "<deviceType>urn:schemas-upnp-org:device:Basic:1</deviceType>\r\n"
                   + $"<friendlyName>{FriendlyName}</friendlyName>\r\n"
                   + "<manufacturer>Melvolin stand-in</manufacturer>\r\n"
                   + "<modelDescription>UPnP device stand-in</modelDescription>\r\n"
                   + "<modelName>StandIn Device</modelName>\r\n"
                   + "<modelNumber>1.0</modelNumber>\r\n"
                   + "<modelURL>http://127.0.0.1/model.html</modelURL>\r\n"
                   + $"<UDN>{Udn}</UDN>\r\n"
                   + "<presentationURL>index.html</presentationURL>\r\n"
                   + "</device>\r\n"
                   + "</root>\r\n";
        }
    }
}
