using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Melvolin.ManagedClient.WebSocket.Common
{
    /// <summary>
    /// Writes client WebSocket frames (RFC 6455 section 5.2) to a stream: every frame is masked
    /// with a fresh random key, as a client must (section 5.3).
    /// </summary>
    internal class WebSocketFrameWriter
    {
        private const byte FinBit = 0x80;
        private const byte MaskBit = 0x80;
        private const int MaskKeyLength = 4;

        private readonly Stream _stream;
        private readonly CancellationToken _cancellationToken;

        public WebSocketFrameWriter( Stream stream, CancellationToken cancellationToken )
        {
            _stream = stream;
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Writes one frame carrying <paramref name="payload"/>; the FIN bit is set when
        /// <paramref name="isLastFrame"/>. The frame goes to the stream in a single write.
        /// </summary>
        public async Task WriteAsync( WebSocketOpCode opCode, byte[] payload, bool isLastFrame )
        {
            //payload length: 7 bits, or 126 + 16 bits, or 127 + 64 bits, network byte order
            int extendedLengthSize = payload.Length <= 125 ? 0 : payload.Length <= ushort.MaxValue ? 2 : 8;
            int maskKeyOffset = 2 + extendedLengthSize;
            int payloadOffset = maskKeyOffset + MaskKeyLength;
            byte[] frame = new byte[payloadOffset + payload.Length];

            frame[0] = (byte)( ( isLastFrame ? FinBit : 0 ) | (byte)opCode );
            switch ( extendedLengthSize )
            {
                case 0:
                    frame[1] = (byte)( MaskBit | payload.Length );
                    break;
                case 2:
                    frame[1] = MaskBit | 126;
                    BinaryPrimitives.WriteUInt16BigEndian( frame.AsSpan( 2 ), (ushort)payload.Length );
                    break;
                default:
                    frame[1] = MaskBit | 127;
                    BinaryPrimitives.WriteUInt64BigEndian( frame.AsSpan( 2 ), (ulong)payload.Length );
                    break;
            }

            RandomNumberGenerator.Fill( frame.AsSpan( maskKeyOffset, MaskKeyLength ) );
            for ( int i = 0 ; i < payload.Length ; i++ )
            {
                frame[payloadOffset + i] = (byte)( payload[i] ^ frame[maskKeyOffset + i % MaskKeyLength] );
            }

            await _stream.WriteAsync( frame, 0, frame.Length, _cancellationToken ).ConfigureAwait( false );
        }
    }
}
