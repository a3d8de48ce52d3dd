namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// Connection Request Information Device Management
    /// 8.2.5.1.2   DEVICE_MGMT_CONNECTION (used by DeviceConfigRequest)
    /// </summary>
    internal class CRIMgmt : CRI
    {
        //0x02 Structure Length
        //0x03 Connection Type: DEVICE_MGMT_CONNECTION

        public CRIMgmt()
        {
            // A device management block has no fields beyond length and connection type, so it is
            // two bytes long.
            StructureLength = 2; // Structure length
            ConnectionType = ConnectionType.DeviceMgmtConnection;
        }

        public override void FromByteArray(byte[] data, int index)
        {
            base.FromByteArray(data, index);
        }

        /// <summary>
        /// Matches only a two-byte block whose connection type code is 3.
        /// </summary>
        public static bool IsOfType(byte[] data, int index)
        {
            return data[index] == 2 && data[index+1] == 3;
        }
    }
}
