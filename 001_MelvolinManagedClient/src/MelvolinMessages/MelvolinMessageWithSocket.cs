using System.Collections.Generic;

namespace Melvolin.ManagedClient.MelvolinMessages
{
    /// <summary>
    /// A hub message about one socket; its common header ends with the socket number
    /// (see <see cref="MelvolinMessage"/>).
    /// </summary>
    internal abstract class MelvolinMessageWithSocket : MelvolinMessage
    {
        protected MelvolinMessageWithSocket(Opcode opcode)
            : base(opcode)
        {
        }

        public ushort Socket { get; set; }

        /// <summary>
        /// Reads the common header including the socket and advances nextBytesPos to the first
        /// field.
        /// </summary>
        protected void Parse(byte[] binaryData, ref int nextBytesPos)
        {
            nextBytesPos = ParseHeader(binaryData);
            Socket = ExtractUint16Field(binaryData, ref nextBytesPos);
        }

        protected override void WriteHeaderExtension(List<byte> data)
        {
            WriteUint16Field(data, Socket);
        }

        public override string ToString()
        {
            return $"{base.ToString()}, socket #{Socket}";
        }
    }
}
