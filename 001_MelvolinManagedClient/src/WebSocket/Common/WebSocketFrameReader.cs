using System;
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Melvolin.ManagedClient.WebSocket.Exceptions;

namespace Melvolin.ManagedClient.WebSocket.Common
{
    /// <summary>
    /// Reads WebSocket frames (RFC 6455 section 5.2) from a stream, unmasking masked payloads.
    /// </summary>
    internal class WebSocketFrameReader
    {
        private const byte FinBit = 0x80;
        private const byte OpCodeBits = 0x0F;
        private const byte MaskBit = 0x80;
        private const byte PayloadLengthBits = 0x7F;
        private const int MaskKeyLength = 4;

        private readonly CancellationToken _cancellationToken;

        public WebSocketFrameReader( CancellationToken cancellationToken )
        {
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Reads the next frame.
        /// </summary>
        /// <param name="fromStream">Stream to read from</param>
        /// <param name="socket">The socket under the stream; not needed to read, since the reads
        /// themselves take the cancellation token.</param>
        /// <returns>The frame, or null when the stream ends before a whole frame is read.</returns>
        /// <exception cref="EntityTooLargeException">The payload is longer than an array can hold.</exception>
        public async Task<WebSocketFrame> ReadAsync( Stream fromStream, Socket socket )
        {
            byte[] header = new byte[2];
            if ( !await ReadExactlyAsync( fromStream, header ).ConfigureAwait( false ) )
            {
                return null;
            }

            bool isFinBitSet = ( header[0] & FinBit ) != 0;
            var opCode = (WebSocketOpCode)( header[0] & OpCodeBits );
            bool isMasked = ( header[1] & MaskBit ) != 0;
            ulong length = (ulong)( header[1] & PayloadLengthBits );

            if ( length >= 126 )
            {
                byte[] extendedLength = new byte[length == 126 ? 2 : 8];
                if ( !await ReadExactlyAsync( fromStream, extendedLength ).ConfigureAwait( false ) )
                {
                    return null;
                }
                length = length == 126 ? BinaryPrimitives.ReadUInt16BigEndian( extendedLength ) : BinaryPrimitives.ReadUInt64BigEndian( extendedLength );
                if ( length > (ulong)Array.MaxLength )
                {
                    throw new EntityTooLargeException( $"WebSocket frame payload of {length} bytes is too large" );
                }
            }

            byte[] maskKey = new byte[isMasked ? MaskKeyLength : 0];
            byte[] payload = new byte[length];
            if ( !await ReadExactlyAsync( fromStream, maskKey ).ConfigureAwait( false ) ||
                 !await ReadExactlyAsync( fromStream, payload ).ConfigureAwait( false ) )
            {
                return null;
            }

            if ( isMasked )
            {
                for ( int i = 0 ; i < payload.Length ; i++ )
                {
                    payload[i] ^= maskKey[i % MaskKeyLength];
                }
            }

            return new WebSocketFrame( isFinBitSet, opCode, payload );
        }

        private async Task<bool> ReadExactlyAsync( Stream stream, byte[] buffer )
        {
            int read = await stream.ReadAtLeastAsync( buffer, buffer.Length, false, _cancellationToken ).ConfigureAwait( false );
            return read == buffer.Length;
        }
    }
}
