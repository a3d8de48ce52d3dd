namespace Melvolin.ManagedClient
{
    /// <summary>
    /// Describes the connection state of a webscoket-based connection
    /// </summary>
    public enum ConnectionState
    {
        /// <summary>
        /// This is the default value, so an uninitialised ConnectionState reads as Connecting.
        /// </summary>
        Connecting,
        Connected,
        Disconnecting,
        Disconnected,
    }
}
