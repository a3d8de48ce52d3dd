/*
 * Four-byte tunnel response block: after the base length and type bytes, it carries a 16-bit
 * individual address at offset +2, which is read and written through Header's ushort helpers.
 */
namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
	internal class CRDTunnel : CRD
	{
		public IndividualAddress KnxAddress;

		public CRDTunnel()
		{
			StructureLength = 4;
			ConnectionType = ConnectionType.TunnelConnection;
		}

		public override string ToString()
		{
			return $"{base.ToString()}, IA: {KnxAddress}";
		}

		public override void FromByteArray(byte[] data, int index)
		{
			base.FromByteArray(data, index);
			index += 2; // skip two bytes per KNX Spec 2.1 Standard
			KnxAddress = new IndividualAddress(Header.MakeUShort(data, index));
		}

		public override void ToByteArray(byte[] data, int index)
		{
			base.ToByteArray(data, index);
			index += 2;
			Header.SetUShort(KnxAddress.Address, data, index);
		}

		/// <summary>
		/// This tests the same length and type byte values as CRITunnel.IsOfType, so only the
		/// offset it is applied at tells a response block from a request block.
		/// </summary>
		public static bool IsOfType(byte[] data, int index)
		{
			return data[index] == 0x04 && data[index + 1] == 0x04;
		}
	}
}
