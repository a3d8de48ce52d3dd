/*
 * Holds a description response: the 6-byte common header followed by a run of device information
 * blocks that DeviceInfoContainer parses and writes. DeviceInfo is a shortcut to the container's
 * device information block, which is null until one has been parsed or assigned.
 */
namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// 7.8.2   Description Response
    /// </summary>
    internal class DescriptionResponse : Header
    {
        public DeviceInfoContainer DeviceInfoContainer = new DeviceInfoContainer();

        public DescriptionResponse() : base(ServiceTypeId.DescriptionResponse)
        {
        }

        public DeviceInfoDescription DeviceInfo => DeviceInfoContainer.DeviceInfo;

        protected override int GetDefaultTotalLength()
        {
            // Gives 60 + 54 = 114 bytes, which the base constructor stores as TotalLength.
            return 60 + DeviceInfoDescription.FixedLength;
        }

        public override void FromByteArray(byte[] data)
        {
            base.FromByteArray(data);
            // Length here is Header's static 6, so the blocks are read from the byte right after
            // the common header.
            DeviceInfoContainer.FromByteArray(data, Length);
        }

        public override void ToByteArray(byte[] data)
        {
            base.ToByteArray(data);
            DeviceInfoContainer.ToByteArray(data, Length);
        }

        public static bool IsOfType(byte[] data)
        {
            // Accepts 66 bytes or more, because the number of trailing blocks varies.
            return data.Length >= 66 && IsValidHeader(data) && MakeUShort(data, 2) == (ushort)ServiceTypeId.DescriptionResponse;
        }

        public new DescriptionResponse Clone()
        {
            return (DescriptionResponse)base.Clone();
        }
    }
}
