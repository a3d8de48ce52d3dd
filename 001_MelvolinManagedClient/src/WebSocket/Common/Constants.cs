namespace Melvolin.ManagedClient.WebSocket.Common
{
    /// <summary>
    /// Sizes used when reading and writing WebSocket payloads.
    /// </summary>
    internal static class Constants
    {
        /// <summary>
        /// Number of bytes in a ushort (e.g. the close code at the start of a close frame's payload).
        /// </summary>
        public const int LengthOfUShort = 2;
    }
}
