/*
 * Models a search response: the 6-byte header, the responder's HPAI at offset 6, then device
 * information blocks from offset 14, which DeviceInfoContainer parses. SearchResponseExtended
 * reuses all of this through the protected constructor. The default length includes the
 * container's length at construction time. The container is still empty then, so a new response
 * starts at 14, and TotalLength is not recomputed when blocks are added later.
 */
namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// 7.8.4   Search Response
    /// </summary>
    internal class SearchResponse : Header
    {
        public HpaIv4 Hpai { get; } = new HpaIv4();

        public DeviceInfoContainer DeviceInfoContainer = new DeviceInfoContainer();

        public SearchResponse() : base(ServiceTypeId.SearchResponse)
        {
        }

        protected SearchResponse(ServiceTypeId derivedServiceType) : base(derivedServiceType)
        {
        }

        public DeviceInfoDescription DeviceInfo
        {
            get { return DeviceInfoContainer.DeviceInfo; }
        }

        public SupportedServiceFamilies SupportedServiceFamilies
        {
            get { return DeviceInfoContainer.SupportedServiceFamilies; }
        }

        protected override int GetDefaultTotalLength()
        {
            return Length + HpaIv4.Length + DeviceInfoContainer.Length;
        }

        public override void FromByteArray(byte[] data)
        {
            base.FromByteArray(data);
            Hpai.FromByteArray(data, 6);
            // 14 equals Length + HpaIv4.Length, the same offset that ToByteArray uses for the
            // blocks.
            DeviceInfoContainer.FromByteArray(data, 14);
        }

        public override void ToByteArray(byte[] data)
        {
            base.ToByteArray(data);
            Hpai.ToByteArray(data, Length);
            DeviceInfoContainer.ToByteArray(data, Length + HpaIv4.Length);
        }

        public static bool IsOfType(byte[] data)
        {
            // Accepts only datagrams longer than 69 bytes that carry the plain search response id.
            return data.Length > 69 && IsValidHeader(data) && MakeUShort(data, 2) == (ushort)ServiceTypeId.SearchResponse;
        }

        public override string ToString()
        {
            return "SrcResp - " + Hpai?.ToString();
        }
    }
}
