/*
 * Parses the hub's answer to the hello request. The constructor reads every field in wire order
 * right after the three-byte header and fills the readonly fields. A frame that ends early makes
 * an Extract call throw MelvolinMessageProtocolException, which MelvolinMessage.Parse turns into
 * null.
 */
using System.Collections.Generic;

namespace Melvolin.ManagedClient.MelvolinMessages
{
    /// <summary>
    /// Parsed from a binary message whose opcode must be HelloClientResponse; the header's client
    /// id is the id the hub assigned to this client.
    /// </summary>
    internal sealed class ClientHelloResponse : MelvolinMessage
    {
        public readonly ClientStatus Status;
        public readonly ushort KeepaliveInterval;
        public readonly string HubVersion;
        public readonly string ServiceVersion;
        /// <summary>
        /// A sorted set, so a capability sent twice is kept once and ToString lists capabilities in
        /// enum order, not in wire order.
        /// </summary>
        public readonly SortedSet<ServiceCapability> ServiceCapabilities = new SortedSet<ServiceCapability>();

        public ClientHelloResponse(byte[] binaryData)
            : base(Opcode.HelloClientResponse)
        {
            var nextBytesPos = ParseHeader(binaryData);

            Status = (ClientStatus)ExtractUint16Field(binaryData, ref nextBytesPos);
            KeepaliveInterval = ExtractUint16Field(binaryData, ref nextBytesPos);
            HubVersion = ExtractStringField(binaryData, ref nextBytesPos);
            ServiceVersion = ExtractStringField(binaryData, ref nextBytesPos);
            // The count is one byte, so at most 255 capability bytes follow. With a count of 2 and
            // only one byte left, the second read throws.
            var count = ExtractByteField(binaryData, ref nextBytesPos);
            for (var i = 0; i < count; i++)
            {
                ServiceCapabilities.Add((ServiceCapability)ExtractByteField(binaryData, ref nextBytesPos));
            }
        }

        public override string ToString()
        {
            return $"{base.ToString()}, Status={Status}, KeepaliveInterval={KeepaliveInterval}, " +
                   $"HubVersion={HubVersion}, ServiceVersion={ServiceVersion}, " +
                   $"Capabilities=[{string.Join(", ", ServiceCapabilities)}]";
        }
    }
}
