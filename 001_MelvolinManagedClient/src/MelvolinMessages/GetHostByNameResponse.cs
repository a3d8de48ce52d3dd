using System.Collections.Generic;
using System.Net;

namespace Melvolin.ManagedClient.MelvolinMessages
{
    /// <summary>
    /// Parsed from a binary message whose opcode must be GetHostByNameResponse: the addresses the
    /// site resolved, possibly none.
    /// </summary>
    internal sealed class GetHostByNameResponse : MelvolinMessage
    {
        public readonly List<IPAddress> IpAddresses = new List<IPAddress>();

        public GetHostByNameResponse(byte[] binaryData)
            : base(Opcode.GetHostByNameResponse)
        {
            var nextBytesPos = ParseHeader(binaryData);
            var count = ExtractByteField(binaryData, ref nextBytesPos);
            for (var i = 0; i < count; i++)
            {
                IpAddresses.Add(ExtractIpAddressField(binaryData, ref nextBytesPos));
            }
        }

        public override string ToString()
        {
            return $"{base.ToString()}, IPs=[{string.Join(", ", IpAddresses)}]";
        }
    }
}
