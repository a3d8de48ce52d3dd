namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// Description Type Code (Values) DIB_... from TechCode 03_08_02, 3.2 General Description Types.
    /// </summary>
    internal enum DescriptionTypeCode : byte
    {
        /// <summary>
        /// The device information
        /// </summary>
        DeviceInfo = 0x01,

        /// <summary>
        /// The supp SVC families
        /// </summary>
        SuppSvcFamilies = 0x02,

        /// <summary>
        /// The ip config
        /// </summary>
        IpConfig = 0x03,

        /// <summary>
        /// The ip cur config
        /// </summary>
        IpCurConfig = 0x04,

        /// <summary>
        /// The knx addresses
        /// </summary>
        KnxAddresses = 0x05,
        
        /// <summary>
        /// The secured services
        /// </summary>
        SecuredServices = 0x06,
        
        /// <summary>
        /// The tunneling information
        /// </summary>
        TunnelingInfo = 0x07,

        /// <summary>
        /// The Extended device information
        /// </summary>
        ExtendedDeviceInfo = 0x08,

        /// <summary>
        /// The manufacturer data
        /// </summary>
        ManufData = 0xFE
    }
}
