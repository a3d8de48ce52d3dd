using System;
using System.Net;

namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// HPAI: HostProtocolAddressInformation IPv4
    /// 
    /// 7.2.    IP Networks
    /// 7.2.1.  IP over IPv4
    /// 7.2.1.1.    Multicast
    /// 7.2.1.2.    Unicast
    /// </summary>
    internal class HpaIv4 : IEquatable<HpaIv4>
    {
        //8.1 Host_Protocol_Address_Information (HPAI)
        //1     Structure Length    N (X in custom reader)
        //1     Host Protocol Code  H (one of HostProtocol)
        //4     IP Address          A
        //2     IP Port Number      P
        public HostProtocol HostProtocol;
        public IPAddress IpAddress;
        public ushort Port;
        public byte StructureLength;
        public HpaIv4()
        {
            //Fixed
            StructureLength = 8; //0x08
            HostProtocol = HostProtocol.UdpIpv4; //0x01 UdpIpv4 - we only use UDP in this lib
            IpAddress = new IPAddress(0);
            Port = 0; //Special value 0
        }

        public IPEndPoint EndPoint
        {
            get { return new IPEndPoint(IpAddress, Port); }
            set
            {
                IpAddress = value.Address;
                // Ports above 65535 cannot occur from IPEndPoint, so the cast keeps the value.
                Port = (ushort)value.Port;
            }
        }

        public static int Length => 8; //StructureLength == 8 bytes

        public bool Equals(HpaIv4 other)
        {
            // Compares only the address and port. HostProtocol and StructureLength are ignored,
            // and a null other throws.
            return IpAddress.Equals(other.IpAddress) && Port == other.Port;
        }

        public override string ToString()
        {
            return string.Format("HPAI IpAddr: {0}, Port: {1}", IpAddress, Port);
        }

        public void FromByteArray(byte[] data, int index)
        {
            // The stored length byte and protocol are read as they appear, without being checked.
            StructureLength = data[index++];
            HostProtocol = (HostProtocol)data[index++];
            var ip = new byte[4];
            Array.Copy(data, index, ip, 0, 4);
            index += 4;
            IpAddress = new IPAddress(ip);
            Port = Header.MakeUShort(data, index);
        }

        public void ToByteArray(byte[] data, int index)
        {
            data[index++] = StructureLength;
            data[index++] = (byte)HostProtocol;
            // The address must be IPv4. A longer address throws at Array.Copy.
            Array.Copy(IpAddress.GetAddressBytes(), 0, data, index, 4);
            index += 4;
            Header.SetUShort(Port, data, index);
        }
    }
}
