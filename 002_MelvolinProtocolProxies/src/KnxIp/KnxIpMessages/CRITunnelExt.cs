/*
 * Reads and writes the six-byte tunnel connection request block. The first two bytes go through
 * the base CRI call, followed by a layer byte, a reserved byte and a big-endian 16-bit individual
 * address. IsOfType lets a caller choose this layout before parsing by checking for length byte 6
 * and connection type byte 4.
 */
namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    internal class CRITunnelExt : CRI
    {
        //8.2.5.3.4   TUNNEL_CONNECTION (DataLinkLayer)
        //1 Structure Length, X, Connection Type: TUNNEL_CONNECTION  Ex
        //1 Knx Layer DataLinkLayer L_DATA
        //1 reserved, 0x00
        //2 Knx Individual Address

        public ushort IndividualAddress; //2 Knx Individual Address
        public KnxLayer Layer; //1 Knx Layer DataLinkLayer L_DATA

        public CRITunnelExt()
        {
            StructureLength = 6; // Structure length
            ConnectionType = ConnectionType.TunnelConnection;
        }

        public override string ToString()
        {
            return string.Format("{0}, Layer: {1}, IA: {2}", base.ToString(), Layer, IndividualAddress);
        }

        public override void FromByteArray(byte[] data, int index)
        {
            base.FromByteArray(data, index);
            // Skips the two bytes the base call covered. The layer is read from index+2, the
            // reserved byte at index+3 is skipped unread, and the address comes from index+4 and
            // index+5.
            index += 2;
            Layer = (KnxLayer) data[index++];
            index++;
            IndividualAddress = Header.MakeUShort(data, index);
        }

        public override void ToByteArray(byte[] data, int index)
        {
            base.ToByteArray(data, index);
            index += 2;
            data[index++] = (byte) Layer;
            // The reserved byte is always written as zero, whatever was parsed.
            data[index++] = 0;
            Header.SetUShort(IndividualAddress, data, index);
        }

        /// <summary>
        /// Does no bounds check, so data must hold at least index+2 bytes.
        /// </summary>
        public static bool IsOfType(byte[] data, int index)
        {
            return data[index] == 6 && data[index+1] == 4;
        }
    }

}
