/*
 * Defines the types used by the 54-byte device information block. IndividualAddress prints a
 * 16-bit address as three dot-separated numbers. MacAddress wraps PhysicalAddress with
 * colon-separated text and compares by that text. DeviceInfoDescription reads and writes the block
 * at fixed offsets: length, type code, medium, status, individual address, project installation
 * id, a 6-byte serial number, a 4-byte routing multicast address, a 6-byte MAC, and a 30-byte
 * ISO-8859-1 name that is cut at the first zero byte.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;

namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    public struct IndividualAddress
    {
        public ushort Address;

        internal IndividualAddress(ushort address)
        {
            Address = address;
        }

        public override string ToString()
        {
            // Splits the value into the top 4 bits, the next 4 bits and the low byte. For example,
            // 0x1203 prints as 1.2.3.
            return string.Format("{0}.{1}.{2}", Address >> 12, (Address >> 8) & 0x0F, Address & 0xFF);
        }
    }

    public class MacAddress : IComparable<MacAddress>, IEquatable<MacAddress>
    {
        private PhysicalAddress _address;

        /// <summary>
        /// Leaves the address null, and ToString then reports MAC=null.
        /// </summary>
        public MacAddress()
        {
        }

        public MacAddress(PhysicalAddress address)
        {
            _address = address;
        }

        public MacAddress(byte[] addressBytes)
        {
            _address = new PhysicalAddress(addressBytes);
        }

        public MacAddress(string address)
        {
            AddressText = address;
        }

        public string AddressText
        {
            get { return ToString(); }
            // Turns colons into dashes before PhysicalAddress.Parse, so colon-separated text such
            // as the output of ToString can be read back.
            set { _address = PhysicalAddress.Parse(value.Replace(':', '-')); }
        }

        /// <summary>
        /// Compares the colon-separated text forms. A null other returns -1, so this instance sorts
        /// before null.
        /// </summary>
        public int CompareTo(MacAddress other)
        {
            if (other == null)
            {
                return -1;
            }
            return AddressText.CompareTo(other.AddressText);
        }

        /// <summary>
        /// Equality means equal text, so two instances with null addresses are equal because both
        /// print MAC=null.
        /// </summary>
        public bool Equals(MacAddress other)
        {
            return CompareTo(other) == 0;
        }

        public override string ToString()
        {
            if (_address == null)
                return "MAC=null";
            // BitConverter gives dash-separated hex pairs, which are turned into colon-separated
            // ones. For example, bytes 0A 1B become 0A:1B.
            return BitConverter.ToString(_address.GetAddressBytes()).Replace('-', ':');
        }

        public byte[] GetAddressBytes()
        {
            return _address.GetAddressBytes();
        }
    }

    /// <summary>
    /// 7.5.1
    /// </summary>
    internal class DeviceInfoDescription : DeviceInformationBlock
    {
        public string DeviceFriendlyName;
        public IndividualAddress IndividualAddress;
        public byte[] KnxSerialNumber;
        public MacAddress MacAddress;
        public KnxMedium Medium;
        public ushort ProjectInstallationId;
        public IPAddress RoutingMulticastAddress;
        public DeviceStatus Status;

        public override DescriptionTypeCode TypeCode => DescriptionTypeCode.DeviceInfo;

        public override byte Length => FixedLength;

        public static byte FixedLength => 54; // 0x36

        public override bool FromByteArray(byte[] data, int start)
        {
            // Rejects the bytes unless the length byte is 54 and the type byte matches. DibFactory
            // then falls back to an untyped block.
            if (data[start] != Length || data[start + 1] != (byte)TypeCode)
            {
                return false;
            }

            Medium = (KnxMedium) data[start + 2];
            Status = (DeviceStatus) data[start + 3];
            // IndividualAddress is a struct field, so setting .Address changes this instance's own
            // copy.
            IndividualAddress.Address = MakeUShort(data, start + 4);
            ProjectInstallationId = MakeUShort(data, start + 6);
            KnxSerialNumber = new byte[6];
            Array.Copy(data, start + 8, KnxSerialNumber, 0, 6);
            var ipBytes = new byte[4];
            Array.Copy(data, start + 14, ipBytes, 0, 4);
            RoutingMulticastAddress = new IPAddress(ipBytes);
            var macAddr = new byte[6];
            Array.Copy(data, start + 18, macAddr, 0, 6);
            MacAddress = new MacAddress(macAddr);
            var nameArray = new byte[30];
            Array.Copy(data, start + 24, nameArray, 0, 30);
            // The name ends at the first zero byte, or uses all 30 bytes when there is none.
            int length = Array.IndexOf(nameArray, (byte) 0);
            if (length < 0)
            {
                length = nameArray.Length;
            }
            DeviceFriendlyName = Encoding.GetEncoding("iso-8859-1").GetString(nameArray, 0, length);
            return true;
        }

        public override void ToByteArray(byte[] data, int start)
        {
            data[start] = Length;
            data[start + 1] = (byte)TypeCode;
            data[start + 2] = (byte)Medium;
            data[start + 3] = (byte)Status;
            SetUShort(IndividualAddress.Address, data, start + 4);
            SetUShort(ProjectInstallationId, data, start + 6);
            // The serial number, multicast address, MAC and name must be set before writing,
            // because a new instance leaves them null.
            Array.Copy(KnxSerialNumber, 0, data, start + 8, 6);
            Array.Copy(RoutingMulticastAddress.GetAddressBytes(), 0, data, start + 14, 4);
            Array.Copy(MacAddress.GetAddressBytes(), 0, data, start + 18, 6);
            var nameArray = Encoding.GetEncoding("iso-8859-1").GetBytes(DeviceFriendlyName);
            // Names are cut to 30 bytes. A shorter name leaves the rest of the field untouched, so
            // the zero terminator depends on the buffer already being zero, as a newly allocated
            // array is.
            Array.Copy(nameArray, 0, data, start + 24, Math.Min(30, nameArray.Length));
        }
    }
}
