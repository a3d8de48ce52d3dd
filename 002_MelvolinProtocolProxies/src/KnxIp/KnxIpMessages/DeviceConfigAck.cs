/*
 * Represents the device configuration acknowledgement, which consists only of the 10-byte header
 * plus connection header and has no body. IsOfType accepts exactly 10 bytes.
 */
namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// 9.4.2   Device Configuration Acknowledgement
    /// </summary>
    internal class DeviceConfigAck : HeaderWithConnection
    {
        public DeviceConfigAck() : base(ServiceTypeId.DeviceConfigAck)
        {
            TotalLength = (ushort)FullHeaderLength; //0x000A
        }

        public static bool IsOfType(byte[] data)
        {
            return data.Length == FullHeaderLength && IsValidHeader(data) && MakeUShort(data, 2) == (ushort)ServiceTypeId.DeviceConfigAck;
        }
    }
}
