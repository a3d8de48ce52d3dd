namespace Melvolin.ManagedClient.MelvolinMessages
{
    /// <summary>
    /// Asks the hub to close a socket; the hub answers with a <see cref="CloseSocketResponse"/>.
    /// </summary>
    internal sealed class CloseSocketRequest : MelvolinMessageWithSocket
    {
        public CloseSocketRequest()
            : base(Opcode.CloseSocketRequest)
        {
        }
    }
}
