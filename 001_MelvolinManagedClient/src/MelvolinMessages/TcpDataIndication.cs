namespace Melvolin.ManagedClient.MelvolinMessages
{
    /// <summary>
    /// Parsed from a binary message whose opcode must be ReceiveTcpDataIndication: data received on
    /// a TCP socket.
    /// </summary>
    internal sealed class TcpDataIndication : MelvolinMessageWithSocket
    {
        public readonly byte[] Payload;

        public TcpDataIndication(byte[] binaryData)
            : base(Opcode.ReceiveTcpDataIndication)
        {
            var nextBytesPos = 0;
            Parse(binaryData, ref nextBytesPos);

            Payload = ExtractRemainingData(binaryData, ref nextBytesPos);
        }

        public override string ToString()
        {
            return $"{base.ToString()}, Payload={Payload.Length} bytes";
        }
    }
}
