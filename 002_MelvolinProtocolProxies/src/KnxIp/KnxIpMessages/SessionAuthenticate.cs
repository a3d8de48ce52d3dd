/*
 * Models the 24-byte session authenticate message: the 6-byte header, a reserved byte, a one-byte
 * user id, and a 16-byte message authentication code. The code array is allocated once and
 * FromByteArray fills it in place, so its reference never changes. IsOfType accepts exactly 24
 * bytes with this service id.
 */
namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// 6.3.2.5 SESSION_AUTHENTICATE
    /// </summary>
    internal class SessionAuthenticate : Header
    {
        private const int _macLength = 16;

        public SessionAuthenticate() : base(ServiceTypeId.SessionAuthenticate)
        {
            MessageAuthenticationCode = new byte[_macLength];
        }

        public byte UserId { get; set; }

        public byte[] MessageAuthenticationCode { get; }

        public override string ToString()
        {
            return string.Format("SessionAuthenticate UserId #{0}, MAC {1}",
                UserId, ManagedClient.Internal.Utils.ByteArrayToString(MessageAuthenticationCode));
        }

        protected override int GetDefaultTotalLength()
        {
            // 6 + 2 + 16 = 24 bytes.
            return Length + 2 + _macLength;
        }

        public override void FromByteArray(byte[] data)
        {
            base.FromByteArray(data);
            // The byte at offset 6 is reserved and skipped. The user id is at 7 and the code at 8
            // to 23.
            UserId = data[Length + 1];
            System.Array.Copy(data, Length + 2, MessageAuthenticationCode, 0, MessageAuthenticationCode.Length);
        }

        public override void ToByteArray(byte[] data)
        {
            base.ToByteArray(data);
            // The reserved byte is always written as zero.
            data[Length] = 0;
            data[Length + 1] = UserId;
            // Copies all 16 bytes. Callers fill MessageAuthenticationCode in place, because the
            // property has no setter.
            System.Array.Copy(MessageAuthenticationCode, 0, data, Length + 2, MessageAuthenticationCode.Length);
        }

        public static bool IsOfType(byte[] data)
        {
            return data.Length == Length + 2 + _macLength &&
                   IsValidHeader(data) && MakeUShort(data, 2) == (ushort)ServiceTypeId.SessionAuthenticate;
        }
    }
}
