/*
 * Declares the exception type for proxy errors; it adds nothing beyond the message passed to its
 * base class.
 */
using Melvolin.ManagedClient;

namespace Melvolin.ProtocolProxies
{
    /// <summary>
    /// Class MelvolinProxyException.
    /// </summary>
    /// <seealso cref="MelvolinClientException" />
    public class MelvolinProxyException : MelvolinClientException
    {
        internal MelvolinProxyException(string message) : base(message)
        {
        }
    }
}
