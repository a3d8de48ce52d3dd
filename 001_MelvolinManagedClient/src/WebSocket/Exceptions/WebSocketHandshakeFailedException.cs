/*
 * An internal serializable exception type that hands its message, and optionally an inner
 * exception, straight to System.Exception.
 */
namespace Melvolin.ManagedClient.WebSocket.Exceptions
{
    [System.Serializable]
    internal class WebSocketHandshakeFailedException : System.Exception
    {
        public WebSocketHandshakeFailedException(string message) : base(message) { }
        /// <summary>
        /// Passing inner to the base sets InnerException, so the causing error and its stack trace
        /// stay reachable.
        /// </summary>
        public WebSocketHandshakeFailedException(string message, System.Exception inner) : base(message, inner) { }
    }
}
