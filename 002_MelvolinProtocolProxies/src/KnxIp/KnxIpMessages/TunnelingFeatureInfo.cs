namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// Response from the server about verification of a set feature operation.
    /// Data within the request are referring to the data link layer.
    /// TechCode 03_08_04, 7.8.9
    /// </summary>
    internal class TunnelingFeatureInfo : TunnelingFeatureResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TunnelingFeatureInfo"/> class.
        /// </summary>
        public TunnelingFeatureInfo()
            : base(ServiceTypeId.TunnelingFeatureInfo)
        {
        }

        /// <summary>
        /// Determines whether data is of the specified type (matches ServiceTypeId).
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        public static bool IsOfType(byte[] data)
        {
            // The layout is inherited from TunnelingFeatureResponse: an identifier, a return code,
            // and at least one value byte.
            return data.Length >= (FullHeaderLength + 3) && Header.IsValidHeader(data)
                   && Header.MakeUShort(data, 2) == (ushort)ServiceTypeId.TunnelingFeatureInfo;
        }
    }
}
