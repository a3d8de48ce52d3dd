namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// 7.5.4.3   MFR1: Medium Manager Information Ext
    /// </summary>
    internal class ExtendedDeviceInformation : DeviceInformationBlock
    {
        //8     Medium Status B  keept originally as byte
        //2     Max Local APDU Length DPT 51 001  ushort
        //2     Device Descriptor Type 0 DPT 51 001 ushort

        public ushort DeviceDescriptorType0;
        /// <summary>
        /// Byte start+3 is skipped when reading and is never written.
        /// </summary>
        public ushort MaxLocalApduLength;

        public byte MediumStatus; // see KnxMedium

        /// <summary>
        /// Eight bytes: length, type, medium status, one unused byte, and two 16-bit values.
        /// </summary>
        public static byte FixedLength => 8; //0x08

        public override byte Length => FixedLength;

        public override DescriptionTypeCode TypeCode => DescriptionTypeCode.ExtendedDeviceInfo;

        public override bool FromByteArray(byte[] data, int start)
        {
            // On a mismatch it returns false so the factory reads the block as untyped.
            if (data[start] != Length || data[start + 1] != (byte)TypeCode)
            {
                return false;
            }

            MediumStatus = data[start + 2];
            MaxLocalApduLength = MakeUShort(data, start + 4);
            DeviceDescriptorType0 = MakeUShort(data, start + 6);
            return true;
        }

        public override void ToByteArray(byte[] data, int start)
        {
            data[start] = Length;
            data[start + 1] = (byte)TypeCode;
            data[start + 2] = MediumStatus;
            SetUShort(MaxLocalApduLength, data, start + 4);
            SetUShort(DeviceDescriptorType0, data, start + 6);
        }
    }
}
