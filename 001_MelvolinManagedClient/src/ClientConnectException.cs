/*
 * Exception carrying the ClientConnectResult of a failed connect; AutoReconnectMelvolinClient
 * passes its Result to its ConnectFailed handlers.
 */
namespace Melvolin.ManagedClient
{
    public class ClientConnectException : MelvolinClientException
    {
        /// <summary>
        /// A null message falls back to the result's enum name.
        /// </summary>
        internal ClientConnectException(ClientConnectResult errorResult, string errorMessage = null)
            : base(errorMessage ?? errorResult.ToString())
        {
            Result = errorResult;
        }

        public ClientConnectResult Result { get; }

        public override string ToString()
        {
            return string.Format("Client connect error: {0}", Result);
        }
    }
}
