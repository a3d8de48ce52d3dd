namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// KNX-Mediums as flags
    /// TechCode 03_08_02, 3.2.5
    /// </summary>
    internal enum KnxMedium : byte
    {
        /// <summary>
        /// The reserved1
        /// </summary>
        Reserved1 = 0x01,

        /// <summary>
        /// The tp1
        /// </summary>
        Tp1 = 0x02,

        /// <summary>
        /// The pl110
        /// </summary>
        Pl110 = 0x04,

        /// <summary>
        /// The reserved2
        /// </summary>
        Reserved2 = 0x08,

        /// <summary>
        /// The rf
        /// </summary>
        Rf = 0x10,

        /// <summary>
        /// The knx ip
        /// </summary>
        KnxIp = 0x20
    }
}
