/*
 * Base for a connection response data block that reads and writes its first two bytes at a given
 * offset: the structure length, then the connection type; subclasses append their own fields after
 * them.
 */
namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
	internal abstract class CRD
	{
		public ConnectionType ConnectionType;
		public int StructureLength = 0;

		public override string ToString()
		{
			return $"CRID Type={ConnectionType}";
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
