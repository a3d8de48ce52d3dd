namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// Connection Types (Values) CT_... from TechCode 03_08_01 Chapter 3.2.4
    /// </summary>
    internal enum ConnectionType : byte
    {
        /// <summary>
        /// The device mgmt connection
        /// </summary>
        DeviceMgmtConnection = 0x03,

        /// <summary>
        /// The tunnel connection
        /// </summary>
        TunnelConnection = 0x04,

        /// <summary>
        /// The rem log connection
        /// </summary>
        RemLogConnection = 0x06,

        /// <summary>
        /// The rem conf connection
        /// </summary>
        RemConfConnection = 0x07,

        /// <summary>
        /// The object server connection
        /// </summary>
        ObjSvrConnection = 0x08
    }
}
