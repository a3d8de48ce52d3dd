/*
 * Two-byte management response block; the base parsing covers it whole, and IsOfType recognizes it
 * by its fixed length and type bytes.
 */
namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
	internal class CRDMgmt : CRD
	{
		public CRDMgmt()
		{
			StructureLength = 2;
			ConnectionType = ConnectionType.DeviceMgmtConnection;
		}

		public override void FromByteArray(byte[] data, int index)
		{
			base.FromByteArray(data, index);
		}

		public static bool IsOfType(byte[] data, int index)
		{
			return data[index] == 0x02 && data[index + 1] == 0x03;
		}
	}
}
