using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Melvolin.ManagedClient.WebSocket.Common
{
    /// <summary>
    /// Reads and writes numbers on a stream in a chosen byte order.
    /// </summary>
    internal static class BinaryReaderWriter
    {
        /// <summary>
        /// Reads exactly two bytes as a ushort.
        /// </summary>
        /// <exception cref="EndOfStreamException">The stream ended before two bytes were read.</exception>
        public static async Task<ushort> ReadUShortExactlyAsync( Stream stream, bool isLittleEndian, CancellationToken cancellationToken )
        {
            byte[] buffer = new byte[Constants.LengthOfUShort];
            await stream.ReadExactlyAsync( buffer, cancellationToken ).ConfigureAwait( false );
            return isLittleEndian ? BinaryPrimitives.ReadUInt16LittleEndian( buffer ) : BinaryPrimitives.ReadUInt16BigEndian( buffer );
        }

        /// <summary>
        /// Writes a ushort as two bytes.
        /// </summary>
        public static void WriteUShort( ushort value, Stream stream, bool isLittleEndian )
        {
            byte[] buffer = new byte[Constants.LengthOfUShort];
            if ( isLittleEndian )
            {
                BinaryPrimitives.WriteUInt16LittleEndian( buffer, value );
            }
            else
            {
                BinaryPrimitives.WriteUInt16BigEndian( buffer, value );
            }
            stream.Write( buffer, 0, buffer.Length );
        }
    }
}
