namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// Request for setting a feature under verification of the resulting state.
    /// Data within the requests are referring to the data link layer.
    /// TechCode 03_08_04, 7.8.8
    /// </summary>
    internal class TunnelingFeatureSet : TunnelingFeatureResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TunnelingFeatureSet"/> class.
        /// </summary>
        public TunnelingFeatureSet()
            : base(ServiceTypeId.TunnelingFeatureSet)
        {
        }

        /// <summary>
        /// Determines whether data is of the specified type (matches ServiceTypeId).
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        public static bool IsOfType(byte[] data)
        {
            // The layout and parsing are inherited from TunnelingFeatureResponse. Only the service
            // type differs.
            return data.Length >= (FullHeaderLength + 3) && Header.IsValidHeader(data)
                   && Header.MakeUShort(data, 2) == (ushort)ServiceTypeId.TunnelingFeatureSet;
        }
    }
}
