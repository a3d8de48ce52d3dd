using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// Tunneling information (structure) from TechCode 03_08_02, 3.2.6 / 7.5.4.3
    /// </summary>
    /// <remarks>
    /// Hosts support one or more tunnel connection slots.
    /// |Length |Description Type |Max APDU Length |Slot 0 Individual Address |Slot 0 Status | ...
    /// |0xXX   |0x07             |0xXXXX          |0xXXXX                    |0xXXXX        | ...
    ///
    /// | Slot n Individual Address | Slot n Status
    /// | 0xXXXX                    | 0xXXXX
    /// </remarks>
    internal class TunnelingInformation : DeviceInformationBlock, IEnumerable<TunnelingInformation.SlotInfo>
    {
        /// <summary>
        /// The maximum APDU length for bus access.
        /// </summary>
        public ushort MaxApduLengthForBusAccess;

        /// <summary>
        /// Gets the length.
        /// </summary>
        /// <value>The length.</value>
        public override byte Length => (byte)(4 + (SlotInfos.Count * 4));

        /// <summary>
        /// Gets the type code.
        /// </summary>
        /// <value>The type code.</value>
        public override DescriptionTypeCode TypeCode => DescriptionTypeCode.TunnelingInfo;

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.Collections.Generic.IEnumerator`1" /> that can be used to iterate through the
        /// collection.
        /// </returns>
        public IEnumerator<SlotInfo> GetEnumerator()
        {
            return ((IEnumerable<SlotInfo>)SlotInfos).GetEnumerator();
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
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            return $"TunnelInfo: MaxApduBus: {MaxApduLengthForBusAccess}, Slots: {string.Join(", ", SlotInfos)}";
        }

        /// <summary>
        /// Initializes the specified DIB from the specified byte array, starting at the specified index.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        public override bool FromByteArray(byte[] data, int index)
        {
            // A length of 4 or less means there are no slots. In that case
            // MaxApduLengthForBusAccess is left unread as well, and the type code is never
            // checked.
            if (data[index] > 4)
            {
                MaxApduLengthForBusAccess = MakeUShort(data, index + 2);
                // The first four bytes are the length, the type code and the max APDU. Each slot
                // takes four bytes. For example, a length of 12 gives 2 slots, and a length of 10
                // gives 1 slot with 2 bytes ignored.
                var count = (data[index] - 2 - 2) / 4;
                for (var i = 0; i < count; ++i)
                {
                    // Each slot is the individual address followed by the status. Slots are
                    // appended, so parsing twice accumulates them.
                    SlotInfos.Add(new SlotInfo(MakeUShort(data, index + 4 + (i * 4)), MakeUShort(data, index + 4 + 2 + (i * 4))));
                }
            }
            // This always reports success, even for a short length or a wrong type code.
            return true;
        }

        /// <summary>
        /// Tos the byte array.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="index">The index.</param>
        public override void ToByteArray(byte[] data, int index)
        {
            // The length byte is derived from the slot count. It fits a byte only up to 62 slots,
            // because 63 gives 4 + 252 = 256, which wraps to 0.
            data[index++] = Length;
            data[index++] = (byte)TypeCode;
            SetUShort(MaxApduLengthForBusAccess, data, index);
            index += 2;
            foreach (var slot in SlotInfos)
            {
                SetUShort(slot.IndividualAddress, data, index);
                index += 2;
                SetUShort(slot.Status, data, index);
                index += 2;
            }
        }

        /// <summary>
        /// The tunnel slot infos.
        /// </summary>
        public List<SlotInfo> SlotInfos = new List<SlotInfo>();

        /// <summary>
        /// Information about one tunnel slot.
        /// </summary>
        public struct SlotInfo
        {
            /// <summary>
            /// The individual address.
            /// </summary>
            public ushort IndividualAddress;

            /// <summary>
            /// The status.
            /// </summary>
            public ushort Status;

            /// <summary>
            /// Returns a <see cref="System.String" /> that represents this instance.
            /// </summary>
            /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
            public override string ToString()
            {
                // Both fields print as plain decimal numbers.
                return $"IA={IndividualAddress}, Status={Status}";
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="SlotInfo"/> struct.
            /// </summary>
            /// <param name="ia">The ia.</param>
            /// <param name="status">The status.</param>
            public SlotInfo(ushort ia, ushort status)
            {
                IndividualAddress = ia;
                Status = status;
            }
        }
    }
}
