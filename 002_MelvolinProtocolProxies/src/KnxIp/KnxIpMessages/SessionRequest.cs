/*
 * Models the 46-byte session request: the 6-byte header, the control endpoint HPAI at offset 6,
 * then the 32-byte DhPublicValueX at offset 14. Both sub-objects are created once in the
 * constructor and filled in place by FromByteArray. IsOfType accepts exactly 46 bytes with this
 * service id.
 */
namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// 6.3.2.3     SESSION_REQUEST
    /// </summary>
    internal class SessionRequest : Header
    {
        private const int _dhPublicValueXLength = 32;
        public SessionRequest() : base(ServiceTypeId.SessionRequest)
        {
            ControlEndPoint = new HpaIv4();
            // Fixed at 32 bytes. Callers write into this array, because the property has no
            // setter.
            DhPublicValueX = new byte[_dhPublicValueXLength];
        }

        public byte[] DhPublicValueX { get; }
        public HpaIv4 ControlEndPoint { get; }

        public override string ToString()
        {
            return string.Format("SessionRequest ControlEP: {0}, DH Public Value {1}",
                                    ControlEndPoint,ManagedClient.Internal.Utils.ByteArrayToString(DhPublicValueX));
        }

        protected override int GetDefaultTotalLength()
        {
            // 6 + 8 + 32 = 46 bytes.
            return Length + HpaIv4.Length + _dhPublicValueXLength;
        }

        public override void FromByteArray(byte[] data)
        {
            base.FromByteArray(data);
            ControlEndPoint.FromByteArray(data, Length);
            // Copies bytes 14 to 45 into the existing array, so the data must hold at least 46
            // bytes.
            System.Array.Copy(data, Length + HpaIv4.Length, DhPublicValueX, 0, DhPublicValueX.Length);
        }

        public override void ToByteArray(byte[] data)
        {
            base.ToByteArray(data);
            ControlEndPoint.ToByteArray(data, Length);
            // The target must hold 46 bytes, which the byte[] conversion provides through the
            // default TotalLength.
            System.Array.Copy(DhPublicValueX, 0, data, Length + HpaIv4.Length, DhPublicValueX.Length);
        }

        public static bool IsOfType(byte[] data)
        {
            return data.Length == Length + HpaIv4.Length + _dhPublicValueXLength &&
                   IsValidHeader(data) && MakeUShort(data, 2) == (ushort)ServiceTypeId.SessionRequest;
        }
    }
}
