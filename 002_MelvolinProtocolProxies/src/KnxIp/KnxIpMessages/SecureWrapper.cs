using System;
using Melvolin.ManagedClient.Internal;

namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// Secure wrapper for any normal KNX/IP message
    /// </summary>
    internal class SecureWrapper : Header
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SecureWrapper"/> class.
        /// </summary>
        public SecureWrapper()
            : base(ServiceTypeId.SecureWrapper)
        {
            // The sequence info and serial number are getter-only, fixed at six bytes each.
            // FromByteArray copies into these arrays and never replaces them.
            SequenceInfo = new byte[6];
            KnxSerNo = new byte[6];
            KnxIpFrame = new byte[0];
            // The MAC is always 16 bytes. Its position in the frame depends only on the length of
            // the wrapped frame.
            MessageAuthenticationCode = new byte[_macLength];
        }

        #region Header Overrides

        /// <summary>
        /// Gets or sets the secure session identifier.
        /// </summary>
        /// <value>The secure session identifier.</value>
        public ushort SecureSessionIdentifier { get; set; }

        /// <summary>
        /// Gets the sequence info.
        /// </summary>
        /// <value>The sequence info.</value>
        public byte[] SequenceInfo { get; }

        /// <summary>
        /// Gets the KNX serial number.
        /// </summary>
        /// <value>The KNX serial number.</value>
        public byte[] KnxSerNo { get; }

        /// <summary>
        /// Gets or sets the message tag.
        /// </summary>
        /// <value>The message tag.</value>
        public ushort MessageTag { get; set; }

        /// <summary>
        /// Gets the wrapped KNX/IP frame.
        /// </summary>
        /// <value>The wrapped KNX/IP frame.</value>
        public byte[] KnxIpFrame { get; private set; }

        /// <summary>
        /// Gets the message authentication code.
        /// </summary>
        /// <value>The message authentication code.</value>
        public byte[] MessageAuthenticationCode { get; }

        #endregion

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            return
                $"SecureWrapper SessionId #{SecureSessionIdentifier}, SeqInfo #{Utils.ByteArrayToString(SequenceInfo, 0)}, KNX-SerNo {Utils.ByteArrayToString(KnxSerNo, 0)}, Message Tag {MessageTag}, KNX/IP len #{KnxIpFrame.Length}, MAC {Utils.ByteArrayToString(MessageAuthenticationCode, 0)}";
        }

        /// <summary>
        /// Gets the default total length.
        /// </summary>
        /// <returns></returns>
        protected override int GetDefaultTotalLength()
        {
            // This reserves 250 bytes for the wrapped frame: Length + 2 + 6 + 6 + 2 + 250 + 16 =
            // Length + 282.
            return Length +
                   2 +
                   6 +
                   6 +
                   2 +
                   250 +
                   _macLength;
        }

        /// <summary>
        /// Froms the byte array.
        /// </summary>
        /// <param name="data">The data.</param>
        public override void FromByteArray(byte[] data)
        {
            base.FromByteArray(data);
            SecureSessionIdentifier = MakeUShort(data, Length);
            Array.Copy(data, Length + 2, SequenceInfo, 0, SequenceInfo.Length);
            Array.Copy(data, Length + 2 + 6, KnxSerNo, 0, KnxSerNo.Length);
            MessageTag = MakeUShort(data, Length + 2 + 6 + 6);
            // The wrapped frame is whatever TotalLength leaves after the fixed fields. For
            // example, TotalLength = Length + 42 gives 42 - 32 = 10 frame bytes. A result of 0 is
            // accepted.
            var frameLength = TotalLength - Length - 2 - 6 - 6 - 2 - _macLength;
            // This rejects a TotalLength that is too small for the fixed fields, or larger than
            // the buffer. The later copies depend on this check.
            if (frameLength < 0 || Length + 2 + 6 + 6 + 2 + frameLength + _macLength > data.Length)
            {
                throw new ArgumentException("Total length does not match the secure wrapper data.", nameof(data));
            }
            KnxIpFrame = new byte[frameLength];
            Array.Copy(data, Length + 2 + 6 + 6 + 2, KnxIpFrame, 0, KnxIpFrame.Length);

            // The MAC directly follows the wrapped frame, so KnxIpFrame must be assigned before
            // this offset is computed.
            Array.Copy(data,
                                      Length + 2 + 6 + 6 + 2 + KnxIpFrame.Length,
                                      MessageAuthenticationCode,
                                      0,
                                      MessageAuthenticationCode.Length);
        }

        /// <summary>
        /// Tos the byte array.
        /// </summary>
        /// <param name="data">The data.</param>
        public override void ToByteArray(byte[] data)
        {
            base.ToByteArray(data);
            SetUShort(SecureSessionIdentifier, data, Length);
            Array.Copy(SequenceInfo, 0, data, Length + 2, SequenceInfo.Length);
            Array.Copy(KnxSerNo, 0, data, Length + 2 + 6, KnxSerNo.Length);
            SetUShort(MessageTag, data, Length + 2 + 6 + 6);
            // data must hold the header, the 16 fixed bytes, the whole frame and the MAC. Nothing
            // here checks its size.
            Array.Copy(KnxIpFrame, 0, data, Length + 2 + 6 + 6 + 2, KnxIpFrame.Length);

            Array.Copy(MessageAuthenticationCode,
                                      0,
                                      data,
                                      Length + 2 + 6 + 6 + 2 + KnxIpFrame.Length,
                                      MessageAuthenticationCode.Length);
        }

        /// <summary>
        /// Determines whether data is of the specified type (matches ServiceTypeId).
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        public static bool IsOfType(byte[] data)
        {
            // This requires at least one wrapped-frame byte, so a wrapper with an empty frame is
            // not recognised as this type.
            return data.Length >=
                   Length +
                   2 +
                   6 +
                   6 +
                   2 +
                   1 +
                   _macLength
                   && IsValidHeader(data)
                   && MakeUShort(data, 2) == (ushort)ServiceTypeId.SecureWrapper;
        }

        /// <summary>
        /// This constant sizes the MAC array and sets every MAC offset. Changing it changes the
        /// wire layout.
        /// </summary>
        private const int _macLength = 16;
    }
}
