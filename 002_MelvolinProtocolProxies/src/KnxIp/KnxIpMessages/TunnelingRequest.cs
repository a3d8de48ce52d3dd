using System;
using Melvolin.ManagedClient.Internal;

namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// General for all KNX/IP Tunneling messages
    /// TechCode 03_08_04, 7.8.3
    /// The data inside the contained KNX L_Data Indication, L_Data Request, or TL_Data_Indication cEMI frame
    /// always refer to the data link layer (or the network layer for TL_Data_Indication cEMI frames)independent from the
    /// network the cEMI frame is sent on / received from.
    /// </summary>
    internal class TunnelingRequest : HeaderWithConnection
    {
        /// <summary>
        /// The knx telegram
        /// </summary>
        public byte[] KnxTelegram;

        /// <summary>
        /// Initializes a new instance of the <see cref="TunnelingRequest"/> class.
        /// </summary>
        public TunnelingRequest()
            : base(ServiceTypeId.TunnelingRequest)
        {
            // With an empty telegram, TotalLength covers just the connection header. Assigning
            // KnxTelegram later does not update TotalLength.
            KnxTelegram = new byte[0];
            TotalLength = (ushort)(FullHeaderLength + KnxTelegram.Length);
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            return
                $"{base.ToString()}, KnxTel {KnxTelegram.Length} bytes: {Utils.ByteArrayToString(KnxTelegram, 0)}";
        }

        /// <summary>
        /// Gets the default total length.
        /// </summary>
        /// <returns></returns>
        protected override int GetDefaultTotalLength()
        {
            // Unfortunately, this grows dynamically, so this simple sheme does not work very well...
            // The bytes are:
            // MessageCode (1 byte),
            // AdditionalInfoLength (1 byte),
            // ControlField1 (1 byte),
            // ControlField2 (1 byte),
            // SourceAddress (2 bytes),
            // DestinationAddress (2 bytes),
            // DataLength: (1 byte),
            // TPDU (1 byte),
            // APCI (1st byte*2bits+2nd byte+2bits),
            // DATA (length - 1-2 bytes).
            // See Spec 3.8.4 Chapter 8: KNX Layer Data Structures
            // The minimum telegram to send to a device is 9 bytes!
            return FullHeaderLength + 40;
        }

        /// <summary>
        /// Initializes the specified IHeader from the specified byte array, starting at the zero index.
        /// </summary>
        /// <param name="data">The data.</param>
        public override void FromByteArray(byte[] data)
        {
            base.FromByteArray(data);
            // The telegram is every byte after the connection header, sized from data.Length
            // rather than TotalLength.
            KnxTelegram = new byte[data.Length - FullHeaderLength];
            Array.Copy(data, FullHeaderLength, KnxTelegram, 0, KnxTelegram.Length);
        }

        /// <summary>
        /// Tos the byte array.
        /// </summary>
        /// <param name="data">The data.</param>
        public override void ToByteArray(byte[] data)
        {
            base.ToByteArray(data);
            // data must have room for the header plus the whole telegram. Nothing here checks
            // this.
            Array.Copy(KnxTelegram, 0, data, FullHeaderLength, KnxTelegram.Length);
        }

        /// <summary>
        /// Determines whether data is of the specified type (matches ServiceTypeId).
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        public static bool IsOfType(byte[] data)
        {
            // A message with only the header and no telegram bytes is accepted and yields an empty
            // KnxTelegram.
            return data.Length >= FullHeaderLength && Header.IsValidHeader(data)
                   && Header.MakeUShort(data, 2) == (ushort)ServiceTypeId.TunnelingRequest;
        }
    }
}
