namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// Identifier for Features (values) from TechCode 03_08_04, 7.8.2
    /// </summary>
    internal enum TunnelingFeatureIdentifier
    {
        /// <summary>
        /// List of supported EMI types.
        /// </summary>
        SupportedEmiType = 0x01,

        /// <summary>
        /// BMC Feature
        /// </summary>
        HostDeviceDescriptorType0 = 0x02,

        /// <summary>
        /// BMC Feature
        /// </summary>
        BusConnectionStatus = 0x03,

        /// <summary>
        /// BMC Feature
        /// </summary>
        KnxManufacturerCode = 0x04,

        /// <summary>
        /// Read / Write Feature; description see spec
        /// </summary>
        ActiveEmiType = 0x05,

        /// <summary>
        /// Read / Write Feature; description see spec
        /// </summary>
        InterfaceIndividualAddress = 0x06,

        /// <summary>
        /// Read / Write Feature; description see spec
        /// </summary>
        MaxApduLength = 0x07,

        /// <summary>
        /// Read / Write Feature; description see spec
        /// </summary>
        InterfaceFeatureInfoServiceEnable = 0x08
    }
}
