/*
 * Models the 14-byte search request: the 6-byte header followed by the discovery endpoint HPAI at
 * offset 6. The protected constructor lets SearchRequestExtended reuse this layout under its own
 * service id. IsOfType here matches only the plain search request at exactly 14 bytes.
 */
namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// 7.8.3   Search Request
    /// </summary>
    internal class SearchRequest : Header
    {
        public SearchRequest() : base(ServiceTypeId.SearchRequest)
        {
            Hpai = new HpaIv4();
        }

        protected SearchRequest(ServiceTypeId derivedType) : base(derivedType)
        {
            Hpai = new HpaIv4();
        }

        public HpaIv4 Hpai { get; }

        protected override int GetDefaultTotalLength()
        {
            // 6 header bytes plus 8 HPAI bytes. SearchRequestExtended adds its parameter bytes on
            // top of this base value.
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
            return data.Length == 14 && IsValidHeader(data) && MakeUShort(data, 2) == (ushort)ServiceTypeId.SearchRequest;
        }
    }
}
