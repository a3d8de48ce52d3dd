/*
 * Uses the SearchResponse layout unchanged under the extended search response service id. Only the
 * ToString label and the id checked by IsOfType differ.
 */
namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// 7.8.4   Search Response Extended
    /// </summary>
    internal class SearchResponseExtended : SearchResponse
    {
        public SearchResponseExtended() : base(ServiceTypeId.SearchResponseExtended)
        {
        }

        public override string ToString()
        {
            return "SrcRespExt - " + Hpai?.ToString();
        }

        public new static bool IsOfType(byte[] data)
        {
            return data.Length > 69 && IsValidHeader(data) && MakeUShort(data, 2) == (ushort)ServiceTypeId.SearchResponseExtended;
        }
    }
}
