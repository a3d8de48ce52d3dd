/*
 * Models the 8-byte disconnect response: the 6-byte header followed by a channel byte at 6 and a
 * status byte at 7, which is cast to ErrorCodes. IsOfType accepts exactly 8 bytes with the
 * disconnect response id.
 */
namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// 8.4.8      DISCONNECT_RESPONSE
    /// </summary>
    internal class DisconnectResponse : Header
    {
        public byte Channel;
        public ErrorCodes Status;

        public DisconnectResponse() : base(ServiceTypeId.DisconnectResponse)
        {
        }

        public override string ToString()
        {
            return string.Format("DisconnectResponse Ch# {0}, Status {1}", Channel, Status);
        }

        protected override int GetDefaultTotalLength()
        {
            return 8;
        }

        public override void FromByteArray(byte[] data)
        {
            base.FromByteArray(data);
            Channel = data[6];
            // The cast accepts any byte, including values that have no ErrorCodes member.
            Status = (ErrorCodes) data[7];
        }

        public override void ToByteArray(byte[] data)
        {
            base.ToByteArray(data);
            data[6] = Channel;
            data[7] = (byte)Status;
        }

        public static bool IsOfType(byte[] data)
        {
            return data.Length == 8 && IsValidHeader(data) && MakeUShort(data, 2) == (ushort)ServiceTypeId.DisconnectResponse;
        }
    }
}
