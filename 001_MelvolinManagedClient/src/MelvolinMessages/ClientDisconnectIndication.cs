namespace Melvolin.ManagedClient.MelvolinMessages
{
    /// <summary>
    /// Parsed from a binary message whose opcode must be DisconnectClientIndication: the hub ends
    /// the client session for the given reason.
    /// </summary>
    internal sealed class ClientDisconnectIndication : MelvolinMessage
    {
        public readonly ClientDisconnectReason DisconnectReason;

        public ClientDisconnectIndication(byte[] binaryData)
            : base(Opcode.DisconnectClientIndication)
        {
            var nextBytesPos = ParseHeader(binaryData);
            DisconnectReason = (ClientDisconnectReason)ExtractUint16Field(binaryData, ref nextBytesPos);
        }

        public override string ToString()
        {
            return $"{base.ToString()}, Reason={DisconnectReason}";
        }
    }
}
