/*
 * Fetches one resource with a hand-built HTTP/1.0 GET over a tunnelled TCP or TLS connection. Get
 * connects, subscribes ServerDataReceived, sends the request and waits on two events. The handler
 * appends each packet to a shared byte buffer under a lock, finds the header end once, records
 * Content-Length and chunked encoding, and signals progress or completion. After a close, a
 * complete body or the timeout, Get checks the status line and body length, undoes chunking if
 * needed and returns the text. Per-request state lives in fields, so one instance must run only
 * one Get at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Globalization;

namespace Melvolin.ManagedClient
{
    /// <summary>
    ///     This implementation is kind of a quick+dirty hack aimed at retrieving SDP from remote devices
    /// </summary>
    public class SimpleMelvolinHttpClient : IDisposable
    {
        static readonly IAnyLog Log = Logging.GetLogger(typeof(SimpleMelvolinHttpClient));
        readonly MelvolinClient _client;
        /// <summary>
        /// Byte offset of the body in _receiveBuffer. Zero means the header end has not been found
        /// yet.
        /// </summary>
        int _bodyBeginPos = 0;
        /// <summary>
        /// Parsed Content-Length. It stays zero when the header is absent or unreadable, and zero
        /// turns off both length checks.
        /// </summary>
        int _contentLength = 0;
        bool _chunked = false;
        /// <summary>
        /// Replaced while locked, so it is guarded by _receiveBufferLock, not by itself.
        /// </summary>
        byte[] _receiveBuffer = new byte[] { };
        readonly object _receiveBufferLock = new object();
        /// <summary>
        /// Manual reset: once set by an empty packet or a complete body, it stays set, which ends
        /// the wait loop in Get.
        /// </summary>
        readonly ManualResetEvent _connectionClosed = new ManualResetEvent(false);
        /// <summary>
        /// Auto reset: pulsed on every packet to wake Get's wait so it re-checks the close flag and
        /// the clock.
        /// </summary>
        readonly AutoResetEvent _serverDataReceived = new AutoResetEvent(false);

        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(10);

        public SimpleMelvolinHttpClient(MelvolinClient client)
        {
            _client = client;
        }

        public async Task<string> Get(Uri urlInRemotePath, bool checkCertificate = true)
        {
            // Resets the per-request fields and events so a repeated Get starts from an empty
            // buffer.
            _bodyBeginPos = 0;
            _contentLength = 0;
            _connectionClosed.Reset();
            _serverDataReceived.Reset();
            lock (_receiveBufferLock)
            {
                _receiveBuffer = new byte[] { };
            }
            IGeneralTcpConnection connection = null;
            try
            {
                if (urlInRemotePath.Scheme != "https")
                {
                    connection = new TcpConnection(_client);
                }
                else
                {
                    connection = new TlsConnection(_client, checkCertificate);
                }

                // Subscribed before connecting so that early packets have a handler. The finally
                // block unsubscribes.
                connection.DataReceived += ServerDataReceived;
                var watch = Stopwatch.StartNew();

                await connection.ConnectAsync(urlInRemotePath.DnsSafeHost, (ushort)urlInRemotePath.Port).ConfigureAwait(false);

                var pathAndQuery = urlInRemotePath.PathAndQuery;
                // HTTP/1.0 with Connection: close makes the server end the connection after the
                // response. The handler sees that as an empty packet, and it marks the end of the
                // body when no Content-Length is sent.
                var request = "GET " + pathAndQuery + " HTTP/1.0" + "\r\n"
                              + "Host: " + urlInRemotePath.DnsSafeHost + "\r\n"
                              + "Connection: close" + "\r\n"
                              + "\r\n";
                Log.InfoFormat("requesting '{0}'", request);
                await connection.SendAsync(Encoding.UTF8.GetBytes(request)).ConfigureAwait(false);

                // Loops until the close flag is set or Timeout has elapsed. Each pass blocks a
                // thread-pool thread until a packet arrives, the connection closes or the
                // remaining time runs out.
                while (!_connectionClosed.WaitOne(0) && watch.Elapsed < Timeout)
                {
                    // The time left is taken as zero once it has run out after the check above.
                    var timeLeft = TimeSpan.FromTicks(Math.Max(0L, (Timeout - watch.Elapsed).Ticks));
                    await Task.Run(() => WaitHandle.WaitAny(new WaitHandle[] { _serverDataReceived, _connectionClosed }, timeLeft)).ConfigureAwait(false);
                }

                watch.Stop();
                if (Timeout < watch.Elapsed)
                {
                    throw new TimeoutException(string.Format("HTTP GET for '{0}' failed with {1} timeout", urlInRemotePath, Timeout));
                }

                Log.DebugFormat("HTTP GET call took {0}", watch.Elapsed);

                string entireResponse;
                lock (_receiveBufferLock)
                {
                    entireResponse = System.Text.Encoding.UTF8.GetString(_receiveBuffer);
                }

                var firstLineEnd = entireResponse.IndexOf("\r\n", StringComparison.Ordinal);
                if (firstLineEnd < 0)
                {
                    ThrowResponseInvalid(entireResponse, "at least one line expected");
                }

                var statusLine = entireResponse.Substring(0, firstLineEnd).Split(' ');
                var statusCode = 0;
                // The second space-separated field must be exactly 200. For example, "HTTP/1.1 200
                // OK" passes, while 204 or 301 throw InvalidDataException.
                if ((2 > statusLine.Length) || !int.TryParse(statusLine[1], out statusCode) || (statusCode != 200))
                {
                    ThrowResponseInvalid(entireResponse,
                        string.Format("status line format invalid or status code != 200 ({0})", statusCode));
                }

                var endOfHeader = entireResponse.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (endOfHeader < 0)
                {
                    ThrowResponseInvalid(entireResponse, "end of header not found");
                }
                var body = entireResponse.Substring(endOfHeader + 4);
                // Compared in bytes, not characters, because BodyReceivedLength counts buffer
                // bytes after the header.
                if ((0 < _contentLength) && (_contentLength != BodyReceivedLength))
                {
                    ThrowResponseInvalid(entireResponse,
                        string.Format("content length {0} and received body length {1} mismatch", _contentLength,
                            BodyReceivedLength));
                }

                if (_chunked)
                {
                    // Chunk sizes count bytes, so the chunks are taken from the raw body bytes (one
                    // Latin-1 char per byte) and only the joined data is decoded as UTF-8.
                    string rawBody;
                    lock (_receiveBufferLock)
                    {
                        rawBody = Encoding.Latin1.GetString(_receiveBuffer, _bodyBeginPos, _receiveBuffer.Length - _bodyBeginPos);
                    }
                    body = Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(DecodeChunkedBody(rawBody)));
                }

                return body;
            }
            finally
            {
                // Runs on success and on any throw. It unsubscribes first so later packets no
                // longer reach the handler, then closes and disposes the connection.
                if (connection != null)
                {
                    connection.DataReceived -= ServerDataReceived;
                    await connection.CloseAsync();
                    connection.Dispose();
                }
            }
        }

        /// <summary>
        /// Bytes after the header end. Before the header is found, _bodyBeginPos is zero, so this
        /// is the whole buffer.
        /// </summary>
        internal int BodyReceivedLength
        {
           // Only to be used after all _receivedBuffer modifications are done (e.g. after receive finished and response returned)
           get { lock (_receiveBufferLock) { return _receiveBuffer.Length - _bodyBeginPos; } }
        }

        /// <summary>
        /// Always throws InvalidDataException after logging the full response text.
        /// </summary>
        void ThrowResponseInvalid(string response, string reason)
        {
            var sMsg = "HTTP response not valid - " + reason + ": '" + response + "'";
            Log.ErrorFormat(sMsg);
            throw new InvalidDataException(sMsg);
        }

        void ServerDataReceived(IGeneralTcpConnection conn, byte[] data)
        {
            // A null or empty packet means the connection closed. TcpConnection.OnSocketClosed
            // sends an empty array for that.
            if ((data == null) || (data.Length == 0))
            {
                Log.DebugFormat("server connection closed");
                _connectionClosed.Set();
                return;
            }

            var sData = Encoding.UTF8.GetString(data);
            Log.DebugFormat("http received: '{0}'", sData.Substring(0, Math.Min(50, sData.Length)));
            lock (_receiveBufferLock)
            {
                // Grows the buffer by the packet size and copies the packet to its end. The lock
                // keeps Get's reads from seeing a half-copied buffer.
                Array.Resize(ref _receiveBuffer, _receiveBuffer.Length + data.Length);
                Array.Copy(data, 0, _receiveBuffer, _receiveBuffer.Length - data.Length, data.Length);
            }


            if (_bodyBeginPos == 0)
            {
                string sEntireResponse = null;
                var i = 0;
                lock (_receiveBufferLock)
                {
                    // Scans for CRLFCRLF. The i + 4 < Length bound needs at least one byte past
                    // the terminator, so a buffer ending exactly on the blank line is matched only
                    // once more data arrives.
                    for (; i + 4 < _receiveBuffer.Length; i++)
                    {
                        if ((_receiveBuffer[i] == '\r') &&
                            (_receiveBuffer[i + 1] == '\n') &&
                            (_receiveBuffer[i + 2] == '\r') &&
                            (_receiveBuffer[i + 3] == '\n'))
                        {
                            var buf = new byte[i];
                            Array.Copy(_receiveBuffer, 0, buf, 0, buf.Length);
                            sEntireResponse = Encoding.UTF8.GetString(buf);
                            break;
                        }
                    }
                }

                if (sEntireResponse != null)
                {
                    // Lower-casing lets header names match case-insensitively, as HTTP requires.
                    var lines = sEntireResponse.ToLower().Replace("\r\n", "\n").Split('\n');
                    var contentLengthHeader = lines.FirstOrDefault(line => line.StartsWith("content-length:"));
                    var transferEncoding = lines.FirstOrDefault(line => line.StartsWith("transfer-encoding:"));
                    _chunked = transferEncoding != null && transferEncoding.EndsWith("chunked");

                    if (contentLengthHeader != null)
                    {
                        var contentLengthValue = contentLengthHeader.Substring("content-length:".Length).Trim();
                        int contentLength;
                        // NumberStyles.None accepts only digits, so a signed or malformed value
                        // leaves _contentLength at zero.
                        if (int.TryParse(contentLengthValue, NumberStyles.None, CultureInfo.InvariantCulture, out contentLength))
                        {
                            _contentLength = contentLength;
                        }
                    }

                    // After the match, i is the index of the terminator, so the body starts four
                    // bytes later. For example, a terminator at index 120 puts the body at 124.
                    _bodyBeginPos = i + 4;
                    Log.DebugFormat("expected content-length: {0}", _contentLength);
                }
            }
            else
            {
                // Only packets after the one holding the header end reach this check. When the
                // body reaches Content-Length, the close flag is set so Get stops waiting without
                // the server's close.
                if ((0 < _contentLength) && (_contentLength == BodyReceivedLength))
                {
                    _connectionClosed.Set();
                }
            }

            Log.DebugFormat("body received {0}/{1}", BodyReceivedLength, _contentLength);
            _serverDataReceived.Set();
        }

        /// <summary>
        ///     As specified in RFC2616 https://tools.ietf.org/html/rfc2616#section-3.6.1
        /// </summary>
        /// <param name="chunkedBody"></param>
        /// <returns></returns>
        private string DecodeChunkedBody(string chunkedBody)
        {
            // Example: "5\r\nhello\r\n0\r\n\r\n" reads size 5 at index 0 and takes "hello" from
            // index 3. It then moves to 3 + 5 + 2 = 10, reads size 0 and stops, returning "hello".
            string decodedBody = string.Empty;
            var start = 0;
            var done = false;
            while (!done)
            {
                var lineStart = start;
                // Any malformed input returns an empty string rather than partial data. That
                // covers running past the end, a missing CRLF, a size that is not plain hex (such
                // as one with an extension) and a short chunk.
                if (lineStart > chunkedBody.Length)
                {
                    return string.Empty;
                }

                var lineEnd = chunkedBody.IndexOf("\r\n", lineStart, StringComparison.Ordinal);
                if (lineEnd < 0)
                {
                    return string.Empty;
                }

                var hexCount = chunkedBody.Substring(lineStart, lineEnd - lineStart);
                int count;
                if (!int.TryParse(hexCount, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out count) || count < 0)
                {
                    return string.Empty;
                }

                var dataStart = lineEnd + 2;
                if (chunkedBody.Length - dataStart < count)
                {
                    return string.Empty;
                }

                decodedBody += chunkedBody.Substring(dataStart, count);
                // Steps over the data and the two bytes taken to be its trailing CRLF, without
                // checking them.
                start = dataStart + count + 2;
                done = (0 == count);
            }

            return decodedBody;
        }

        public void Dispose()
        {
            // Only the events are disposed; the MelvolinClient passed in is not owned here.
            _serverDataReceived.Dispose();
            _connectionClosed.Dispose();
        }
    }
}
