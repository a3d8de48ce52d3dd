/*
 * Carries a device configuration request: the 10-byte header plus connection header, followed by a
 * KNX telegram taken as raw bytes that fill the rest of the datagram. Parsing copies everything
 * after offset 10 into KnxTelegram, and writing copies it back to the same offset, so the target
 * array needs at least 10 + telegram length bytes.
 */
using Melvolin.ManagedClient.Internal;

namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// 9.4.1   Device Configuration Request
    /// </summary>
    internal class DeviceConfigRequest : HeaderWithConnection
    {
        public byte[] KnxTelegram;

        public DeviceConfigRequest() : base(ServiceTypeId.DeviceConfigRequest)
        {
            KnxTelegram = new byte[0];
            // Replaces the 50 that the base constructor got from GetDefaultTotalLength, so a new
            // request is 10 bytes with an empty telegram. TotalLength is not recomputed when
            // KnxTelegram is replaced, and Header's byte[] conversion sizes its buffer from
            // TotalLength.
            TotalLength = (ushort)(FullHeaderLength + KnxTelegram.Length);
        }

        public override string ToString()
        {
            return string.Format("{0}, KnxTel {1} bytes: {2}", base.ToString(), KnxTelegram.Length, Utils.ByteArrayToString(KnxTelegram));
        }

        protected override int GetDefaultTotalLength()
        {
            return 50; //0x0032
        }

        public override void FromByteArray(byte[] data)
        {
            base.FromByteArray(data);
            // The telegram length comes from the array length, not from TotalLength. A 10-byte
            // datagram yields an empty telegram.
            KnxTelegram = new byte[data.Length - FullHeaderLength];
            System.Array.Copy(data, FullHeaderLength, KnxTelegram, 0, KnxTelegram.Length);
        }

        public override void ToByteArray(byte[] data)
        {
            base.ToByteArray(data);
            System.Array.Copy(KnxTelegram, 0, data, FullHeaderLength, KnxTelegram.Length);
        }

        public static bool IsOfType(byte[] data)
        {
            return data.Length >= FullHeaderLength && IsValidHeader(data) && MakeUShort(data, 2) == (ushort)ServiceTypeId.DeviceConfigRequest;
        }
    }
}
