/*
 * Models the 16-byte disconnect request: the 6-byte header, the channel byte at 6, a reserved byte
 * at 7, and the control endpoint HPAI at 8 to 15. Parsing and writing both use these fixed
 * offsets. IsOfType accepts only datagrams of exactly 16 bytes with a valid header and the
 * disconnect request id.
 */
namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// 8.4.7      DISCONNECT_REQUEST
    /// </summary>
    internal class DisconnectRequest : Header
    {
        public byte Channel;

        public DisconnectRequest() : base(ServiceTypeId.DisconnectRequest)
        {
            ControlEndPoint = new HpaIv4();
        }

        public HpaIv4 ControlEndPoint { get; } //HostProtocolAddressInformation

        public override string ToString()
        {
            return string.Format("DisconnectRequest ControlEP: {0}, Ch# {1}", ControlEndPoint, Channel);
        }

        protected override int GetDefaultTotalLength()
        {
            return 16;
        }

        public override void FromByteArray(byte[] data)
        {
            base.FromByteArray(data);
            Channel = data[6];
            //7 = Reserved
            ControlEndPoint.FromByteArray(data, 8);
        }

        public override void ToByteArray(byte[] data)
        {
            base.ToByteArray(data);
            data[6] = Channel;
            // The reserved byte is written as zero and is not read back by FromByteArray.
            data[7] = 0;
            ControlEndPoint.ToByteArray(data, 8);
        }

        public static bool IsOfType(byte[] data)
        {
            return data.Length == 16 && IsValidHeader(data) && MakeUShort(data, 2) == (ushort)ServiceTypeId.DisconnectRequest;
        }

        /// <summary>
        /// The copy is made by writing to bytes and parsing them again, so its channel and endpoint
        /// are independent of the source.
        /// </summary>
        public new DisconnectRequest Clone()
        {
            return (DisconnectRequest)base.Clone();
        }
    }
}
