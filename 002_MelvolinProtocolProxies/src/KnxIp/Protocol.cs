using System;

namespace Melvolin.ProtocolProxies.KnxIp
{
    /// <summary>
    /// Transport layers  as flags.
    /// </summary>
    [Flags]
    internal enum Protocol
    {
        /// <summary>
        /// The UDP
        /// </summary>
        Udp = 1,

        /// <summary>
        /// The TCP
        /// </summary>
        Tcp = 2
    }
}
