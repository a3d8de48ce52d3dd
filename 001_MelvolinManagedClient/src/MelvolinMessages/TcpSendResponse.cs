namespace Melvolin.ManagedClient.MelvolinMessages
{
    /// <summary>
    /// Parsed from a binary message whose opcode must be SendTcpResponse: the hub has sent the data
    /// of one <see cref="TcpSendRequest"/>.
    /// </summary>
    internal sealed class TcpSendResponse : MelvolinMessageWithSocket
    {
        public TcpSendResponse(byte[] binaryData)
            : base(Opcode.SendTcpResponse)
        {
            var nextBytesPos = 0;
            Parse(binaryData, ref nextBytesPos);
        }
    }
}
