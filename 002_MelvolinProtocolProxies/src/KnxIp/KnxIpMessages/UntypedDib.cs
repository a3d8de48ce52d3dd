using System;

namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// Untyped Information From TechCode 03_08_02, 3.2
    /// </summary>
    internal class UntypedDib : DeviceInformationBlock
    {
        /// <summary>
        /// Gets the length.
        /// </summary>
        /// <value>The length.</value>
        public override byte Length => (byte)RawData.Length;

        /// <summary>
        /// Gets the type code.
        /// </summary>
        /// <value>The type code.</value>
        public override DescriptionTypeCode TypeCode => (DescriptionTypeCode)RawData[1];

        /// <summary>
        /// Initializes the specified DIB from the specified byte array, starting at the specified index.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        public override bool FromByteArray(byte[] data, int index)
        {
            // The length byte includes the length and type bytes, so the whole DIB is copied
            // unchanged. A length of 0 leaves RawData empty, and TypeCode then throws on
            // RawData[1].
            RawData = new byte[data[index]];
            Array.Copy(data, index, RawData, 0, RawData.Length);
            return true;
        }

        /// <summary>
        /// Tos the byte array.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="index">The index.</param>
        public override void ToByteArray(byte[] data, int index)
        {
            // The stored bytes are written back verbatim, so an unrecognised DIB round-trips
            // unchanged.
            Array.Copy(RawData, 0, data, index, RawData.Length);
        }

        /// <summary>
        /// The raw data
        /// </summary>
        public byte[] RawData = new byte[0];
    }
}
