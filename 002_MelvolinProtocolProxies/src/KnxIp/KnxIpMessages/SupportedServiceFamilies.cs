using System.Collections;
using System.Collections.Generic;

namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// Supported services (Struct) from TechCode 3.2.7 / 7.4.3.5
    /// </summary>
    /// <remarks>
    /// Length | Description Type | SupportedServiceFamily 1 Family    | SupportedServiceFamily 1 Version
    ///--------+------------------+--------------------------------------+---------------------------------
    /// 0x06   |       0x02   ... | 0x02 (core)                      ... | 0x01
    ///                 Also   Supported  Service  Family  2 /  Version  2 .. n
    /// </remarks>
    internal class SupportedServiceFamilies : DeviceInformationBlock, IEnumerable<SupportedServiceFamily>
    {
        /// <summary>
        /// Gets the length.
        /// </summary>
        /// <value>The length.</value>
        public override byte Length => (byte)(2 + SupportedFamilies.Count * 2);

        /// <summary>
        /// Gets the type code.
        /// </summary>
        /// <value>The type code.</value>
        public override DescriptionTypeCode TypeCode => DescriptionTypeCode.SuppSvcFamilies;

        /// <summary>
        /// The supported service families.
        /// </summary>
        public List<SupportedServiceFamily> SupportedFamilies = new List<SupportedServiceFamily>();

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.Collections.Generic.IEnumerator`1" /> that can be used to iterate through the
        /// collection.
        /// </returns>
        public IEnumerator<SupportedServiceFamily> GetEnumerator()
        {
            return ((IEnumerable<SupportedServiceFamily>)SupportedFamilies).GetEnumerator();
        }

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns>
        /// An <see cref="T:System.Collections.IEnumerator" /> object that can be used to iterate through the collection.
        /// </returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Froms the byte array.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        public override bool FromByteArray(byte[] data, int index)
        {
            // Byte 0 is the DIB length and includes itself and the type byte. Byte 1 is the type
            // code. On a mismatch this returns false and leaves the list unchanged.
            if ((data[index] < 2) || (data[index + 1] != (byte)TypeCode))
            {
                return false;
            }
            if (data[index] > 2)
            {
                // The family count is length / 2 - 1. For example, a length of 6 gives 2 families,
                // and an odd length of 7 also gives 2, with the last byte ignored.
                for (var i = 0; i < (data[index] / 2) - 1; ++i)
                {
                    // Families are appended, so parsing into the same instance twice accumulates
                    // entries. data must hold the number of bytes the length byte claims.
                    SupportedFamilies.Add(new SupportedServiceFamily(
                                              (ServiceFamily)data[index + 2 + (i * 2)],
                                              data[index + 2 + 1 + (i * 2)]));
                }
            }
            return true;
        }

        /// <summary>
        /// Tos the byte array.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="index">The index.</param>
        public override void ToByteArray(byte[] data, int index)
        {
            // The length byte is derived from the list. It fits a byte only up to 126 families,
            // because 127 gives 2 + 254 = 256, which wraps to 0.
            data[index++] = Length;
            data[index++] = (byte)TypeCode;
            foreach (var family in SupportedFamilies)
            {
                data[index++] = (byte)family.Family;
                data[index++] = family.Version;
            }
        }
    }
}
