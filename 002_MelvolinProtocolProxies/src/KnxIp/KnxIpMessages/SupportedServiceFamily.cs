namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// Supported Service Families. Members of the struct SupportedServiceFamily.
    /// See also TechCode 03_08_02 chapter 3.2.7 and 7.4.3.5.
    /// </summary>
    /// <remarks>
    /// SupportedServiceFamily 1 Family      0x02 (core)
    ///                        1 Version     0x01
    ///           Also         Supported     Service     Family      2 /  Version  2 .. n
    /// </remarks>
    internal struct SupportedServiceFamily
    {
        /// <summary>
        /// The service family.
        /// </summary>
        public ServiceFamily Family;

        /// <summary>
        /// The version.
        /// </summary>
        public byte Version;

        /// <summary>
        /// Initializes a new instance of the <see cref="SupportedServiceFamily"/> struct.
        /// </summary>
        /// <param name="family">The family.</param>
        /// <param name="version">The version.</param>
        public SupportedServiceFamily(ServiceFamily family, byte version)
        {
            // An undefined family byte is stored as-is, because an enum cast does not validate.
            Family = family;
            Version = version;
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            // An undefined Family value prints as its number instead of a name.
            return $"Svc {Family}, version {Version}";
        }
    }
}
