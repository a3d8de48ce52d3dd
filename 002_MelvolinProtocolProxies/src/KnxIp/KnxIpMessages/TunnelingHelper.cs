/*
 * Maps a tunneling feature identifier to the byte size of its feature value, as a private
 * extension method; each identifier listed in the enum maps to 2 and any other value maps to -1.
 */
using Melvolin.ProtocolProxies.KnxIp.KnxIpMessages;

namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// Collection of KNX/IP Tunneling helpers
    /// </summary>
    internal static class TunnelingHelper
    {
        #region TunnelingFeatureIdentifier Extensions

        /// <summary>
        /// Gets the feature size in bytes
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        /// <returns></returns>
        private static int GetSizeForFeature(this TunnelingFeatureIdentifier identifier)
        {
            // The enum is an int, so a cast can produce values outside the listed cases; those
            // skip every case and fall through to the final return.
            switch (identifier)
            {
                #region TechCode 03_08_04, 7.8.2 Feature Identifiers

                // All eight known features use a two-byte value, matching the two-byte
                // FeatureValue that TunnelingFeatureResponse allocates by default.
                case TunnelingFeatureIdentifier.SupportedEmiType:
                    return 2;
                case TunnelingFeatureIdentifier.HostDeviceDescriptorType0:
                    return 2;
                case TunnelingFeatureIdentifier.BusConnectionStatus:
                    return 2;
                case TunnelingFeatureIdentifier.KnxManufacturerCode:
                    return 2;
                case TunnelingFeatureIdentifier.ActiveEmiType:
                    return 2;
                case TunnelingFeatureIdentifier.InterfaceIndividualAddress:
                    return 2;
                case TunnelingFeatureIdentifier.MaxApduLength:
                    return 2;
                case TunnelingFeatureIdentifier.InterfaceFeatureInfoServiceEnable:
                    return 2;

                #endregion
            }
            // -1 marks an unknown identifier such as (TunnelingFeatureIdentifier)9; it is not a
            // usable length.
            return -1;
        }

        #endregion
    }
}
