/*
 * Base for messages that carry a connection header right after the 6-byte common header. The
 * connection header is parsed and written at offset 6, and the combined 10 bytes are the default
 * total length. Subclasses call these overrides first and then handle their body from offset 10.
 */
namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    internal abstract class HeaderWithConnection : Header
    {
        protected HeaderWithConnection(ServiceTypeId id)
            : base(id)
        {
            ConHeader = new ConnectionHeader();
        }

        public ConnectionHeader ConHeader { get; }

        protected static int FullHeaderLength => 10; //0x0A

        public override string ToString()
        {
            return string.Format("{0}, {1}",
                                 base.ToString(), ConHeader);
        }

        protected override int GetDefaultTotalLength()
        {
            return FullHeaderLength;
        }

        public override void FromByteArray(byte[] data)
        {
            base.FromByteArray(data);
            ConHeader.FromByteArray(data, 6);
        }

        public override void ToByteArray(byte[] data)
        {
            base.ToByteArray(data);
            ConHeader.ToByteArray(data, 6);
        }
    }
}
