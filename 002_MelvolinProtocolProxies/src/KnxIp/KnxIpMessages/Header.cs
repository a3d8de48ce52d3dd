/*
 * Base of every message class here. It holds the 6-byte common header (header size, protocol
 * version, service id, total length) and provides the big-endian helpers that the message and
 * block classes use. Subclasses override FromByteArray and ToByteArray, call the base first, and
 * then handle their body after offset 6. GetDefaultTotalLength gives the constructor its
 * TotalLength. The implicit byte[] conversion and Clone both size their buffer from TotalLength
 * before calling ToByteArray, so TotalLength has to cover every byte a subclass writes.
 */
using System;

namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    internal abstract class Header
    {
        public byte HeaderSize;
        public ServiceTypeId Id;
        public byte ProtocolVersion;
        public ushort TotalLength;

        protected Header(ServiceTypeId id)
        {
            HeaderSize = 6; //0x06
            ProtocolVersion = 0x10;
            Id = id;
            // This virtual call runs before the derived constructor body but after derived field
            // initialisers. SearchRequestExtended therefore already sees its SrpData here, while
            // DeviceConfigRequest overwrites the result later in its own constructor.
            TotalLength = (ushort) GetDefaultTotalLength();
        }

        /// <summary>
        /// Size of the common header, used by subclasses as the offset where their body starts.
        /// </summary>
        public static int Length => 6;

        public override string ToString()
        {
            return string.Format("Svc {0}, TotalLen {1}", Id, TotalLength);
        }

        public static ushort MakeUShort(byte[] data, int offset)
        {
            // Big-endian: bytes 0x12 0x34 give 0x1234.
            return (ushort)((data[offset] << 8) | data[offset + 1]);
        }

        public static void SetUShort(ushort value, byte[] data, int offset)
        {
            data[offset] = (byte)(value >> 8);
            data[offset + 1] = (byte)(value & 0xFF);
        }

        public static uint MakeUInt32(byte[] data, int offset)
        {
            return (uint)(data[offset] << 24) | (uint)(data[offset + 1] << 16) | (uint)(data[offset + 2] << 8) | (uint)data[offset + 3];
        }

        public static void SetUInt32(uint value, byte[] data, int offset)
        {
            data[offset] = (byte)(value >> 24);
            data[offset + 1] = (byte)((value >> 16) & 0xFF);
            data[offset + 2] = (byte)((value >> 8) & 0xFF);
            data[offset + 3] = (byte)(value & 0xFF);
        }

        public virtual void FromByteArray(byte[] data)
        {
            HeaderSize = data[0];
            ProtocolVersion = data[1];
            Id = (ServiceTypeId) MakeUShort(data, 2);
            TotalLength = MakeUShort(data, 4);
        }

        public virtual void ToByteArray(byte[] data)
        {
            data[0] = HeaderSize;
            data[1] = ProtocolVersion;
            SetUShort((ushort)Id, data, 2);
            SetUShort(TotalLength, data, 4);
        }

        protected abstract int GetDefaultTotalLength();

        public static bool IsValidHeader(byte[] data)
        {
            // Needs more than 6 bytes, so a bare 6-byte header is rejected. It also checks header
            // size 6 and version 0x10 (16).
            return data.Length > 6 && data[0] == 6 && data[1] == 16;
        }

        /// <summary>
        /// Returns either a valid <see cref="ServiceTypeId">ServiceTypeId value</see> or
        /// ServiceTypeId.None if the data is not a valid SCS/KNX-IP. 
        /// </summary>
        public static bool TryGetServiceTypeId(byte[] data, out ServiceTypeId svcType)
        {
            svcType = ServiceTypeId.None;
            bool isValid = IsValidHeader(data);
            if (isValid)
            {
                ushort svcTypeId = MakeUShort(data, 2);
                // Rejects ids that have no ServiceTypeId member, leaving svcType as None.
                if (Enum.IsDefined(typeof (ServiceTypeId), svcTypeId))
                {
                    svcType = (ServiceTypeId) svcTypeId;
                    return true;
                }
            }

            return false;
        }

        public static implicit operator byte[](Header message)
        {
            // The buffer size comes from TotalLength, not from how much ToByteArray actually
            // writes.
            var data = new byte[message.TotalLength];
            message.ToByteArray(data);
            return data;
        }

        public static string TryGetServiceTypeIdAsString(byte[] data)
        {
            if(data == null)
            {
                return "null";
            }
            // Needs more than 4 bytes to read the id at offsets 2 and 3. Header size and version
            // are not checked.
            if (data.Length > 4)
            {
                var svcTypeId = MakeUShort(data, 2);
                try
                {
                    // An id with no matching member comes back as its number in text.
                    var svcType = (ServiceTypeId)svcTypeId;
                    return svcType.ToString();
                }
                catch (InvalidCastException)
                {
                    /*sustain*/
                }
            }
            return "no-knxip";
        }

        public virtual Header Clone()
        {
            var data = new byte[TotalLength];
            ToByteArray(data);
            // Requires a public parameterless constructor on the runtime type. The copy is rebuilt
            // from the written bytes rather than by copying references.
            var clone = (Header)Activator.CreateInstance(GetType());
            clone.FromByteArray(data);
            return clone;
        }

        public static uint GetLengthFromHeader(byte[] data, int offset = 0)
        {
            // Reads the total length field at offset+4 and offset+5 without validating the header.
            return MakeUShort(data, 4 + offset);
        }
    }
}
