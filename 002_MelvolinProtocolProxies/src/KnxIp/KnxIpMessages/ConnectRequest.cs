/*
 * Models a connect request as header bytes 0-5, a control endpoint from offset 6, a data endpoint
 * from offset 14 and a CRI block from offset 22. The constructor picks the CRI subclass from the
 * connection type and the extension flag, and sets TotalLength to 22 plus its structure length, so
 * a plain tunnel CRI of length 4 gives 26. Parsing instead picks the subclass by probing the bytes
 * at offset 22. Clone serializes into a buffer and parses it back into a new instance.
 */
using System;

namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
	internal class ConnectRequest : Header
	{
		public CRI Cri { get; private set; }
		public HpaIv4 ControlEndPoint { get; }
		public HpaIv4 DataEndPoint { get; }

		public ConnectRequest(ConnectionType type, bool useExt) : base(ServiceTypeId.ConnectRequest)
		{
			ControlEndPoint = new HpaIv4();
			DataEndPoint = new HpaIv4();
			if (type == ConnectionType.TunnelConnection)
			{
				if (useExt)
				{
					Cri = new CRITunnelExt();
				}
				else
				{
					Cri = new CRITunnel();
				}
			}
			else if (type == ConnectionType.DeviceMgmtConnection)
			{
				Cri = new CRIMgmt();
			}
			else
			{
				// Only tunnel and device-management connections can be requested; any other type
				// throws here before TotalLength is set.
				throw new NotImplementedException($"unsupported connection type for CRI: {type}");
			}

			TotalLength = (ushort)(22 + Cri.StructureLength);
		}

		public override string ToString()
		{
			return $"ConnectRequest {ControlEndPoint.HostProtocol} CtrlEP: {ControlEndPoint}, DataEP: {DataEndPoint}, {Cri}";
		}

		// Connect Request does not have a fixed length, 28 bytes is just an idea
		protected override int GetDefaultTotalLength()
		{
			return 28;
		}

		public override void FromByteArray(byte[] data)
		{
			base.FromByteArray(data);
			ControlEndPoint.FromByteArray(data, 6);
			DataEndPoint.FromByteArray(data, 14);
			// guess the instance because we would not know how to parse it ourselves
			if (CRITunnel.IsOfType(data, 22))
			{
				// The tests run in order, so the first subclass that matches wins, and an
				// unmatched block throws before any CRI field is parsed.
				Cri = new CRITunnel();
			}
			else if (CRITunnelExt.IsOfType(data, 22))
			{
				Cri = new CRITunnelExt();
			}
			else if (CRIMgmt.IsOfType(data, 22))
			{
				Cri = new CRIMgmt();
			}
			else
			{
				throw new NotImplementedException("unsupported CRI type");
			}
			Cri.FromByteArray(data, 22);
		}

		public override void ToByteArray(byte[] data)
		{
			base.ToByteArray(data);
			ControlEndPoint.ToByteArray(data, 6);
			DataEndPoint.ToByteArray(data, 14);
			Cri.ToByteArray(data, 22);
		}

		public static bool IsOfType(byte[] data)
		{
			// Accepts only the lengths 24, 26 and 28, then checks the header and the service type
			// stored at bytes 2-3.
			if (data.Length == 26 || data.Length == 24 || data.Length == 28)
			{
				if (IsValidHeader(data))
				{
					return MakeUShort(data, 2) == (ushort)ServiceTypeId.ConnectRequest;
				}
			}
			return false;
		}

		public new ConnectRequest Clone()
		{
			var data = new byte[TotalLength];
			ToByteArray(data);
			var other = new ConnectRequest(Cri.ConnectionType, Cri is CRITunnelExt);
			other.FromByteArray(data);
			return other;
		}

		public static bool IsOfTypeExt(byte[] data)
		{
			return IsOfType(data) && data.Length == 28;
		}
	}
}
