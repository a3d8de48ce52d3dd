namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// Service Families (Bits) CF_...
    /// Supported Service Families. Members of the struct SupportedServiceFamily.
    /// See also TechCode 03_08_02 chapter 3.2.7 and 7.4.3.5.
    /// </summary>
    internal enum ServiceFamily : byte
    {
        /// <summary>
        /// The core
        /// </summary>
        Core = 0x2,

        /// <summary>
        /// The ip device MGMT
        /// </summary>
        IpDevMgmt = 0x3,

        /// <summary>
        /// The tunneling
        /// </summary>
        Tunneling = 0x4,

        /// <summary>
        /// The routing
        /// </summary>
        Routing = 0x5,

        /// <summary>
        /// The remote logging
        /// </summary>
        RemoteLogging = 0x6,

        /// <summary>
        /// The remote configuration and diagnosis
        /// </summary>
        RemoteConfigurationAndDiagnosis = 0x7,

        /// <summary>
        /// The object server
        /// </summary>
        ObjectServer = 0x8,

        /// <summary>
        /// KNX Secure
        /// </summary>
        Security = 0x9
    }
}
