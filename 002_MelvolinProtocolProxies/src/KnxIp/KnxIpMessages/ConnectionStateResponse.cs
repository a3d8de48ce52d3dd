/*
 * Fixed 8-byte connection state response: the header, followed by the channel at byte 6 and the
 * status code at byte 7.
 */
namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
	internal class ConnectionStateResponse : Header
	{
		public byte Channel;
		public ErrorCodes Status;

		public ConnectionStateResponse()
			: base(ServiceTypeId.ConnectionStateResponse)
		{
		}

		public override string ToString()
		{
			return $"ConStateResponse Ch# {Channel}, Status {Status}";
		}

		protected override int GetDefaultTotalLength()
		{
			return 8;
		}

		public override void FromByteArray(byte[] data)
		{
			base.FromByteArray(data);
			Channel = data[6];
			Status = (ErrorCodes)data[7];
		}

		public override void ToByteArray(byte[] data)
		{
			base.ToByteArray(data);
			data[6] = Channel;
			data[7] = (byte)Status;
		}

		public static bool IsOfType(byte[] data)
		{
			// Matches only an array of exactly 8 bytes with a valid header and this service type
			// at bytes 2-3.
			return data.Length == 8 && IsValidHeader(data) && MakeUShort(data, 2) == (ushort)ServiceTypeId.ConnectionStateResponse;
		}
	}
}
