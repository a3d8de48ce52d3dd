using System;

namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// DeviceStatus from TechCode 03_08_02, 3.2.1 / 7.5.2.3
    /// </summary>
    [Flags]
    internal enum DeviceStatus : byte
    {
        /// <summary>
        /// The programming mode of the connected KNX device
        /// </summary>
        ProgMode = 1
    }
}
