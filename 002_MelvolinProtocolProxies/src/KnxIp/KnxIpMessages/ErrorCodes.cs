namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// Error Codes (Values) E_... from TechCode 03_08_02, 3.4
    /// </summary>
    internal enum ErrorCodes : byte
    {
        /// <summary>
        /// The no error
        /// </summary>
        NoError = 0x00,

        /// <summary>
        /// The host protocol type
        /// </summary>
        HostProtocolType = 0x01,

        /// <summary>
        /// The version not supported
        /// </summary>
        VersionNotSupported = 0x02,

        /// <summary>
        /// The sequence number
        /// </summary>
        SequenceNumber = 0x04,

        /// <summary>
        /// The connection id
        /// </summary>
        ConnectionId = 0x21,

        /// <summary>
        /// The connection type
        /// </summary>
        ConnectionType = 0x22,

        /// <summary>
        /// The connection option
        /// </summary>
        ConnectionOption = 0x23,

        /// <summary>
        /// The no more connections
        /// </summary>
        NoMoreConnections = 0x24,

        /// <summary>
        /// The no more unqiue connections
        /// </summary>
        NoMoreUnqiueConnections = 0x25,

        /// <summary>
        /// The data connection
        /// </summary>
        DataConnection = 0x26,

        /// <summary>
        /// The KNX connection
        /// </summary>
        KnxConnection = 0x27
    }
}
