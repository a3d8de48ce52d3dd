/*
 * Models the 56-byte session response: the 6-byte header, a big-endian 16-bit
 * SecureSessionIdentifier at offset 6, the 32-byte DhPublicValueY at 8 to 39, and a 16-byte
 * message authentication code at 40 to 55. Both arrays are allocated once in the constructor and
 * parsing copies into them, so any reference a caller holds sees the new bytes after
 * FromByteArray. IsOfType accepts exactly 56 bytes with this service id.
 */
namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// 6.3.2.3     SESSION_RESPONSE
    /// </summary>
    internal class SessionResponse : Header
    {
        private const int _macLength = 16;
        private const int _dhPublicValueYLength = 32;

        public SessionResponse() : base(ServiceTypeId.SessionResponse)
        {
            DhPublicValueY = new byte[_dhPublicValueYLength];
            // Array sizes are fixed here, so the copies below always move exactly 32 and 16 bytes.
            MessageAuthenticationCode = new byte[_macLength];
        }

        public ushort SecureSessionIdentifier { get; set; }

        public byte[] DhPublicValueY { get; }
        public byte[] MessageAuthenticationCode { get; }
    
        public override string ToString()
        {
            return string.Format("SessionResponse SessionId #{0}, DH Public Value Y {1}, MAC {2}",
                SecureSessionIdentifier, ManagedClient.Internal.Utils.ByteArrayToString(DhPublicValueY), ManagedClient.Internal.Utils.ByteArrayToString(MessageAuthenticationCode));
        }

        protected override int GetDefaultTotalLength()
        {
            // 6 + 2 + 32 + 16 = 56 bytes.
            return Length + 2 + _dhPublicValueYLength + _macLength;
        }

        public override void FromByteArray(byte[] data)
        {
            base.FromByteArray(data);
            // The identifier is read from bytes 6 and 7. For example, 0x00 0x05 gives 5.
            SecureSessionIdentifier = MakeUShort(data, Length);
            System.Array.Copy(data, Length + 2, DhPublicValueY, 0, DhPublicValueY.Length);
            // The code starts at 6 + 2 + 32 = 40 and runs to byte 55.
            System.Array.Copy(data, Length + 2 + _dhPublicValueYLength, MessageAuthenticationCode, 0, MessageAuthenticationCode.Length);
        }

        public override void ToByteArray(byte[] data)
        {
            base.ToByteArray(data);
            // Written big-endian at offsets 6 and 7, the mirror of FromByteArray.
            SetUShort(SecureSessionIdentifier, data, Length);
            System.Array.Copy(DhPublicValueY, 0, data, Length + 2, DhPublicValueY.Length);
            // Writes the last byte at offset 55, so the target needs at least 56 bytes.
            System.Array.Copy(MessageAuthenticationCode, 0, data, Length + 2 + _dhPublicValueYLength, MessageAuthenticationCode.Length);
        }

        public static bool IsOfType(byte[] data)
        {
            return data.Length == Length + 2 + _dhPublicValueYLength + _macLength &&
                   IsValidHeader(data) && MakeUShort(data, 2) == (ushort)ServiceTypeId.SessionResponse;
        }
    }
}
