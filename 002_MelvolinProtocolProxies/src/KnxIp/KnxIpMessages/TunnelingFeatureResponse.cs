using System;

namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// Response from the server to a get feature request without changing the corresponding feature.
    /// Data within the requests are referring to the data link layer.
    /// TechCode 03_08_04, 7.8.7
    /// </summary>
    internal class TunnelingFeatureResponse : HeaderWithConnection
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TunnelingFeatureResponse"/> class.
        /// </summary>
        public TunnelingFeatureResponse()
            : base(ServiceTypeId.TunnelingFeatureResponse)
        {
            // The body is the identifier, the return code and two value bytes, which gives
            // FullHeaderLength + 4.
            FeatureIdentifier = TunnelingFeatureIdentifier.SupportedEmiType;
            FeatureValue = new byte[2];
            ReturnCode = 0; // 0 means no error
            TotalLength = (ushort)(FullHeaderLength + 2 + FeatureValue.Length);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TunnelingFeatureResponse"/> class.
        /// </summary>
        protected TunnelingFeatureResponse(ServiceTypeId id)
            : base(id)
        {
            FeatureIdentifier = TunnelingFeatureIdentifier.SupportedEmiType;
            FeatureValue = new byte[2];
            ReturnCode = 0; // 0 means no error
            TotalLength = (ushort)(FullHeaderLength + 2 + FeatureValue.Length);
        }

        /// <summary>
        /// Gets or sets the return code; 0 = NO_ERROR,  NEGATIVE for error details (use Math.Abs for compare with spec).
        /// </summary>
        /// <value>The return code.</value>
        public int ReturnCode { get; set; }

        /// <summary>
        /// Gets or sets the feature value.
        /// </summary>
        /// <value>The feature value.</value>
        public byte[] FeatureValue { get; set; }

        /// <summary>
        /// Gets or sets the feature identifier.
        /// </summary>
        /// <value>The feature identifier.</value>
        public TunnelingFeatureIdentifier FeatureIdentifier { get; set; }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            return $"{base.ToString()}, FeatureIdentifier {FeatureIdentifier}, Value = {Melvolin.ManagedClient.Internal.Utils.ByteArrayToString(FeatureValue, 0)}, RetCode = {ReturnCode}";
        }

        /// <summary>
        /// Gets the default total length.
        /// </summary>
        /// <returns></returns>
        protected override int GetDefaultTotalLength()
        {
            // This stays 14 whatever the length of FeatureValue, unlike TotalLength, which is set
            // from it.
            return 14;
        }

        /// <summary>
        /// Initializes the specified IHeader from the specified byte array, starting at the zero index.
        /// </summary>
        /// <param name="data">The data.</param>
        public override void FromByteArray(byte[] data)
        {
            base.FromByteArray(data);
            FeatureIdentifier = (TunnelingFeatureIdentifier)data[FullHeaderLength];
            // The return byte is read as signed. For example, 0xFF becomes -1.
            ReturnCode = ConvertSignedByteToInt(data[FullHeaderLength + 1]);
            // The value length comes from data.Length, not from TotalLength. Everything after the
            // identifier and return code becomes FeatureValue.
            FeatureValue = new byte[data.Length - FullHeaderLength - 2];
            Array.Copy(data, FullHeaderLength + 2, FeatureValue, 0, FeatureValue.Length);
        }

        /// <summary>
        /// Tos the byte array.
        /// </summary>
        /// <param name="data">The data.</param>
        public override void ToByteArray(byte[] data)
        {
            base.ToByteArray(data);
            data[FullHeaderLength] = (byte)FeatureIdentifier;
            // Only the low eight bits are kept. For example, -1 gives 0xFF, and 300 (0x12C) gives
            // 0x2C.
            data[FullHeaderLength + 1] = ConvertIntToSignedByte(ReturnCode);
            // data must have room for the full FeatureValue, whose length may differ from the two
            // bytes set in the constructor.
            Array.Copy(FeatureValue, 0, data, FullHeaderLength + 2, FeatureValue.Length);
        }

        /// <summary>
        /// Converts unsigned byte to signed int
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        /// <returns></returns>
        public static int ConvertSignedByteToInt(byte errorCode)
        {
            // Convert byte to int; 0 = NO_ERROR,  NEGATIVE for error details (use Math.Abs for compare with spec).
            if (errorCode < 128)
            {
                // The values 0 through 127 are non-negative in signed form and pass through
                // unchanged.
                return errorCode;
            }
            // Two's complement
            return -(((~errorCode) & 0xff) + 1);
        }

        /// <summary>
        /// Converts signed int to unsigned byte
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        /// <returns></returns>
        public static byte ConvertIntToSignedByte(int errorCode)
        {
            // Convert int to byte
            return (byte)(errorCode & 0xff);
        }

        /// <summary>
        /// Determines whether data is of the specified type (matches ServiceTypeId).
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        public static bool IsOfType(byte[] data)
        {
            // This requires at least one value byte after the identifier and return code.
            // Otherwise FromByteArray would produce an empty FeatureValue.
            return data.Length >= (FullHeaderLength + 3) && Header.IsValidHeader(data)
                   && Header.MakeUShort(data, 2) == (ushort)ServiceTypeId.TunnelingFeatureResponse;
        }
    }
}
