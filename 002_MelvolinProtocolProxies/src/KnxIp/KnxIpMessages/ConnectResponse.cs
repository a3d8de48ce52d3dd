/*
 * Models a connect response: the header, the channel at byte 6, the status at byte 7 and, only in
 * messages longer than 8 bytes, a data endpoint from offset 8 and a CRD block from offset 16. The
 * constructor picks the CRD from the connection type, while parsing picks it by probing the bytes
 * at offset 16. TotalLength is recomputed after construction and after each parse, so it follows
 * whichever optional parts are present.
 */
using Melvolin.ManagedClient.Internal;

namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
	internal class ConnectResponse : Header
	{
		public byte Channel;
		public ErrorCodes StatusCode;
		public CRD Crd { get; private set; }
		public HpaIv4 DataEndPoint { get; private set; }

		public ConnectResponse(ConnectionType type) : base(ServiceTypeId.ConnectResponse)
		{
			DataEndPoint = new HpaIv4();
			if (type == ConnectionType.TunnelConnection)
			{
				Crd = new CRDTunnel();
			}
			else if (type == ConnectionType.DeviceMgmtConnection)
			{
				Crd = new CRDMgmt();
			}
			else
			{
				Crd = null;
			}
			SetTotalLength();
		}

		public override string ToString()
		{
			return string.Format("ConnectResponse, Ch# {2}, Status {3}, {0}, {1}", DataEndPoint, Crd, Channel, StatusCode);
		}

		protected override int GetDefaultTotalLength()
		{
			return 20;
		}

		public override void FromByteArray(byte[] data)
		{
			base.FromByteArray(data);
			Channel = data[6];
			StatusCode = (ErrorCodes)data[7];
			// kind of a hack: right now we do not know how to guess the connection type,
			// but it is necessary to parse the first 8 bytes which might be all with status!=0
			if (data.Length > 8)
			{
				DataEndPoint.FromByteArray(data, 8);
				if (CRDTunnel.IsOfType(data, 16))
				{
					Crd = new CRDTunnel();
				}
				else if (CRDMgmt.IsOfType(data, 16))
				{
					Crd = new CRDMgmt();
				}
				else
				{
					throw new System.NotImplementedException(string.Format("unsupported CRD type: {0}", data.ByteArrayToString()));
				}
				Crd.FromByteArray(data, 16);
			}
			else
			{
				DataEndPoint = null;
				Crd = null;
			}
			SetTotalLength();
		}

		private void SetTotalLength()
		{
			// With DataEndPoint and Crd both null, as after parsing an 8-byte message, only Length
			// + 2 remains.
			TotalLength = (ushort)(Length + 2 + (Crd?.StructureLength ?? 0) + (DataEndPoint?.StructureLength ?? 0));
		}

		public override void ToByteArray(byte[] data)
		{
			base.ToByteArray(data);
			data[6] = Channel;
			data[7] = (byte)StatusCode;
			// The buffer length decides whether the optional parts are written, so DataEndPoint
			// and Crd must both be set whenever the buffer is longer than 8 bytes.
			if (data.Length > 8)
			{
				DataEndPoint.ToByteArray(data, 8);
				Crd.ToByteArray(data, 16);
			}
		}

		public static bool IsOfType(byte[] data)
		{
			// The three lengths match the shapes parsed above: 8 for status only, 18 with the
			// 2-byte management CRD at offset 16, and 20 with the 4-byte tunnel CRD there.
			if (data.Length == 20 || data.Length == 18 || data.Length == 8)
			{
				if (IsValidHeader(data))
				{
					return MakeUShort(data, 2) == (ushort)ServiceTypeId.ConnectResponse;
				}
			}
			return false;
		}

		public new ConnectResponse Clone()
		{
			var data = new byte[TotalLength];
			ToByteArray(data);
			// The tunnel type passed here does not fix the result, because FromByteArray replaces
			// Crd based on the serialized bytes.
			var other = new ConnectResponse(ConnectionType.TunnelConnection);
			other.FromByteArray(data);
			return other;
		}
	}
}
