namespace Melvolin.ManagedClient.MelvolinMessages
{
    /// <summary>
    /// Parsed from a binary message whose opcode must be CloseSocketIndication: the socket was
    /// closed on the site side.
    /// </summary>
    internal sealed class CloseSocketIndication : MelvolinMessageWithSocket
    {
        public CloseSocketIndication(byte[] binaryData)
            : base(Opcode.CloseSocketIndication)
        {
            var nextBytesPos = 0;
            Parse(binaryData, ref nextBytesPos);
        }
    }
}
