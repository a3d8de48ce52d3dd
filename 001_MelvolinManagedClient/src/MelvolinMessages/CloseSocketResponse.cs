namespace Melvolin.ManagedClient.MelvolinMessages
{
    /// <summary>
    /// Parsed from a binary message whose opcode must be CloseSocketResponse: the hub has closed
    /// the socket the client asked to close.
    /// </summary>
    internal sealed class CloseSocketResponse : MelvolinMessageWithSocket
    {
        public CloseSocketResponse(byte[] binaryData)
            : base(Opcode.CloseSocketResponse)
        {
            var nextBytesPos = 0;
            Parse(binaryData, ref nextBytesPos);
        }
    }
}
