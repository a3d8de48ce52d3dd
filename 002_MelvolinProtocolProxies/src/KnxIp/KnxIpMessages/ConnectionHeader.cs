/*
 * Four-byte connection header placed at an offset the caller gives: structure length, channel,
 * sequence counter and status, in that order; parsing overwrites the default length of 4 with the
 * received byte.
 */
namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
	internal class ConnectionHeader
	{
		public byte StructureLength = 4;
		public byte Channel;
		public byte SequenceCounter;
		public ErrorCodes Status;

		public override string ToString()
		{
			return $"ConHeader Ch# {Channel}, Seq {SequenceCounter}, Status={Status}";
		}

		public void FromByteArray(byte[] data, int index)
		{
			StructureLength = data[index++];
			Channel = data[index++];
			SequenceCounter = data[index++];
			Status = (ErrorCodes)data[index];
		}

		public void ToByteArray(byte[] data, int index)
		{
			data[index++] = StructureLength;
			data[index++] = Channel;
			data[index++] = SequenceCounter;
			data[index] = (byte)Status;
		}
	}
}
