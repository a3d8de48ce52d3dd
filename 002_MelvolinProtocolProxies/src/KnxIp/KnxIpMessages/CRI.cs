/*
 * Base for a connection request information block with the same layout as CRD: byte 0 is the
 * structure length, byte 1 the connection type, and subclasses write their fields after these.
 */
namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
	internal abstract class CRI
	{
		public ConnectionType ConnectionType;
		public int StructureLength = 0;

		public override string ToString()
		{
			return $"CRI Type: {ConnectionType}";
		}

		public virtual void FromByteArray(byte[] data, int index)
		{
			StructureLength = data[index++];
			ConnectionType = (ConnectionType)data[index];
		}

		public virtual void ToByteArray(byte[] data, int index)
		{
			data[index++] = (byte)StructureLength;
			data[index] = (byte)ConnectionType;
		}
	}
}
