/*
 * Four-byte tunnel request block: after the length and type bytes, byte +2 holds the requested KNX
 * layer and byte +3 is written as zero; parsing reads the layer and does not read byte +3.
 */
namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
	internal class CRITunnel : CRI
	{
		public KnxLayer Layer;

		public CRITunnel()
		{
			StructureLength = 4;
			ConnectionType = ConnectionType.TunnelConnection;
		}

		public override string ToString()
		{
			return $"{base.ToString()}, Layer: {Layer}";
		}

		public override void FromByteArray(byte[] data, int index)
		{
			base.FromByteArray(data, index);
			index += 2;
			Layer = (KnxLayer)data[index];
		}

		public override void ToByteArray(byte[] data, int index)
		{
			base.ToByteArray(data, index);
			index += 2;
			data[index++] = (byte)Layer;
			data[index] = 0;
		}

		public static bool IsOfType(byte[] data, int index)
		{
			return data[index] == 0x04 && data[index + 1] == 0x04;
		}
	}
}
