namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// KNX-Layers for device management
    /// TechCode 03_08_02, 3.2.5
    /// </summary>
    internal enum KnxLayer : byte
    {
        /// <summary>
        /// Data Link Layer (wires and frames)
        /// </summary>
        TunnelLinkLayer = 0x02,

        /// <summary>
        /// Raw EMI Frame
        /// </summary>
        TunnelRaw = 0x04,

        /// <summary>
        /// KNX bus monitor mode
        /// </summary>
        TunnelBusmon = 0x80
    }
}
