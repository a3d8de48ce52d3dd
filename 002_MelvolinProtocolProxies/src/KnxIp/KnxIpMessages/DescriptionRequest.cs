/*
 * Models the fixed 14-byte description request: the 6-byte common header followed by one 8-byte
 * HPAI endpoint at offset 6. Header handles the header bytes and HpaIv4 handles the endpoint, both
 * when parsing and when writing. IsOfType accepts only datagrams of exactly 14 bytes with a valid
 * header and this service id.
 */
namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// 7.8.1   Description Request
    /// </summary>
    internal class DescriptionRequest : Header
    {
        public DescriptionRequest() : base(ServiceTypeId.DescriptionRequest)
        {
            Hpai = new HpaIv4();
        }

        public HpaIv4 Hpai { get; }

        protected override int GetDefaultTotalLength()
        {
            return 14;
        }

        public override void FromByteArray(byte[] data)
        {
            base.FromByteArray(data);
            Hpai.FromByteArray(data, 6);
        }

        public override void ToByteArray(byte[] data)
        {
            base.ToByteArray(data);
            Hpai.ToByteArray(data, 6);
        }

        public static bool IsOfType(byte[] data)
        {
            return data.Length == 14 && IsValidHeader(data) && MakeUShort(data, 2) == (ushort)ServiceTypeId.DescriptionRequest;
        }

        /// <summary>
        /// The copy is made by writing to bytes and parsing them again, so it gets its own HPAI
        /// object.
        /// </summary>
        public new DescriptionRequest Clone()
        {
            return (DescriptionRequest)base.Clone();
        }
    }
}
