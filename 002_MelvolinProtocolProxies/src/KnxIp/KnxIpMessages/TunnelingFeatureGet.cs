using System;

namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// Gets a feature from the server.
    /// Data from within the response are referring to the data link layer.
    /// TechCode 03_08_04, 7.8.6
    /// </summary>
    internal class TunnelingFeatureGet : HeaderWithConnection
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TunnelingFeatureGet"/> class.
        /// </summary>
        public TunnelingFeatureGet()
            : base(ServiceTypeId.TunnelingFeatureGet)
        {
            // The body is two bytes: the feature identifier, plus one byte that this class neither
            // reads nor writes.
            FeatureIdentifier = TunnelingFeatureIdentifier.SupportedEmiType;
            TotalLength = (ushort)(FullHeaderLength + 2);
        }

        /// <summary>
        /// Gets or sets the feature identifier.
        /// </summary>
        /// <value>The feature identifier.</value>
        public TunnelingFeatureIdentifier FeatureIdentifier { get; set; }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString() => $"{base.ToString()}, FeatureIdentifier {FeatureIdentifier}";

        /// <summary>
        /// Gets the default total length.
        /// </summary>
        /// <returns></returns>
        protected override int GetDefaultTotalLength()
        {
            // This returns the current TotalLength, so the default follows whatever was last
            // assigned rather than a constant.
            return TotalLength;
        }

        /// <summary>
        /// Froms the byte array.
        /// </summary>
        /// <param name="data">The data.</param>
        public override void FromByteArray(byte[] data)
        {
            base.FromByteArray(data);
            // The identifier is the first byte after the connection header. Undefined values are
            // kept unchanged by the cast.
            FeatureIdentifier = (TunnelingFeatureIdentifier)data[FullHeaderLength];
        }

        /// <summary>
        /// Tos the byte array.
        /// </summary>
        /// <param name="data">The data.</param>
        public override void ToByteArray(byte[] data)
        {
            base.ToByteArray(data);
            data[FullHeaderLength] = (byte)FeatureIdentifier;
        }

        /// <summary>
        /// Determines whether data is of the specified type (matches ServiceTypeId).
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        public static bool IsOfType(byte[] data)
        {
            // The length must be exactly the header plus two bytes. Longer messages are not
            // recognised.
            return data.Length == (FullHeaderLength + 2) && Header.IsValidHeader(data)
                   && Header.MakeUShort(data, 2) == (ushort)ServiceTypeId.TunnelingFeatureGet;
        }
    }
}
