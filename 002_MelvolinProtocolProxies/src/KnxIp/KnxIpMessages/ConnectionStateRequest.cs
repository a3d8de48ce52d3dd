/*
 * Fixed 16-byte connection state request: the header, then the channel at byte 6, a reserved zero
 * byte at byte 7 and the control endpoint from offset 8.
 */
namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
	internal class ConnectionStateRequest : Header
	{
		public byte Channel;
		public HpaIv4 ControlEndPoint { get; }

		public ConnectionStateRequest()
			: base(ServiceTypeId.ConnectionStateRequest)
		{
			ControlEndPoint = new HpaIv4();
		}

		public override string ToString()
		{
			return $"ConStateRequest ControlEP: {ControlEndPoint}, Ch# {Channel}";
		}

		protected override int GetDefaultTotalLength()
		{
			return 16;
		}

		public override void FromByteArray(byte[] data)
		{
			base.FromByteArray(data);
			Channel = data[6];
			// data[7]: reserved data==0
			ControlEndPoint.FromByteArray(data, 8);
		}

		public override void ToByteArray(byte[] data)
		{
			base.ToByteArray(data);
			data[6] = Channel;
			data[7] = 0; // reserved for future use, must be 0
			ControlEndPoint.ToByteArray(data, 8);
		}

		public static bool IsOfType(byte[] data)
		{
			// Requires exactly 16 bytes, a valid header and the matching service type at bytes
			// 2-3.
			return data.Length == 16 && IsValidHeader(data) && MakeUShort(data, 2) == (ushort)ServiceTypeId.ConnectionStateRequest;
		}

		public new ConnectionStateRequest Clone()
		{
			// The cast throws InvalidCastException if the base Clone returns any other type.
			return (ConnectionStateRequest)base.Clone();
		}
	}
}
