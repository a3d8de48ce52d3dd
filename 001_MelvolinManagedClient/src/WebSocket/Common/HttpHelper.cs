using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Melvolin.ManagedClient.WebSocket.Exceptions;

namespace Melvolin.ManagedClient.WebSocket.Common
{
    internal class HttpHelper
    {
        /// <summary>
        /// Reads http header from stream, one byte at a time so that no byte after the header
        /// (such as a first websocket frame) is taken from the stream
        /// </summary>
        /// <param name="stream">Stream to read from</param>
        /// <exception cref="EntityTooLargeException">Http header too long to fit in buffer.</exception>
        /// <returns>Generated http header string</returns>
        public static async Task<string> ReadHttpHeader(Stream stream)
        {
            const int bufferSize = 1024 * 16; // 16KB is max size of single http header
            byte[] buffer = new byte[bufferSize];
            int offset = 0;
            int bytesRead = 0;

            do
            {
                // The check runs before every read, so at most 16384 bytes are read. A header that
                // has not ended by then throws instead of growing the buffer.
                if (offset >= bufferSize)
                {
                    throw new EntityTooLargeException( "Http header message too large to fit in buffer (16KB)" );
                }


                bytesRead = await stream.ReadAsync( buffer, offset, 1 ).ConfigureAwait( false );
                offset += bytesRead;

                // The whole buffer is decoded again after each byte, so the blank line ending the
                // header is found at the exact byte it arrives.
                string allText = Encoding.UTF8.GetString( buffer, 0, offset );
                if ( allText.Contains( $"{HttpNewLine}{HttpNewLine}" ) )
                {
                    return allText;
                }
            }
            while ( bytesRead > 0 );

            // Reached only when ReadAsync returns 0, meaning the stream ended before a blank line
            // was seen.
            return string.Empty;
        }

        public static string HttpNewLine => "\r\n";
    }
}
