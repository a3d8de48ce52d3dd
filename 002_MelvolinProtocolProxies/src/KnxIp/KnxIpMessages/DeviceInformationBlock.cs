/*
 * Base contract for device information blocks. Each block reports its length and type code, parses
 * itself at an offset and returns false when the bytes do not match, and writes itself back. The
 * protected helpers forward to Header's big-endian read and write routines, so every block uses
 * the same byte order.
 */
namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    internal abstract class DeviceInformationBlock
    {
        public abstract byte Length { get; }
        public abstract DescriptionTypeCode TypeCode { get; }
        public abstract bool FromByteArray(byte[] data, int index);
        public abstract void ToByteArray(byte[] data, int index);

        protected ushort MakeUShort(byte[] data, int index)
        {
            return Header.MakeUShort(data, index);
        }

        protected uint MakeUint32(byte[] data, int index)
        {
            return Header.MakeUInt32(data, index);
        }

        protected void SetUShort(ushort number, byte[] data, int index)
        {
            Header.SetUShort(number, data, index);
        }

        protected void SetUInt32(uint number, byte[] data, int index)
        {
            Header.SetUInt32(number, data, index);
        }
    }
}
