namespace Melvolin.ManagedClient
{
    /// <summary>
    /// Raised for messages that break the relay message protocol; internal, so callers see it only
    /// as a MelvolinClientException.
    /// </summary>
    internal class MelvolinMessageProtocolException : MelvolinClientException
    {
        public MelvolinMessageProtocolException(string message)
            : base(message)
        {
        }
    }
}
