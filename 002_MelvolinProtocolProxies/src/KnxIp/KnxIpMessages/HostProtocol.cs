namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// Host Protocol Codes (Values) IPV4_... from TechCode 03_08_02
    /// </summary>
    internal enum HostProtocol : byte
    {
        /// <summary>
        /// UDP over IPv4
        /// </summary>
        UdpIpv4 = 0x01,

        /// <summary>
        /// TCP over IPv4
        /// </summary>
        TcpIpv4 = 0x02
    }
}
