namespace Melvolin.ManagedClient.MelvolinMessages
{
    /// <summary>
    /// Parsed from a binary message whose opcode must be SendUdpToResponse: the hub has sent the
    /// datagram of one <see cref="UdpSendToRequest"/>.
    /// </summary>
    internal sealed class UdpSendToResponse : MelvolinMessageWithSocket
    {
        public UdpSendToResponse(byte[] binaryData)
            : base(Opcode.SendUdpToResponse)
        {
            var nextBytesPos = 0;
            Parse(binaryData, ref nextBytesPos);
        }
    }
}
