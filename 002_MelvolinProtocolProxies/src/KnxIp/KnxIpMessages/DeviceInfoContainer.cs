/*
 * Collects the device information blocks that follow the fixed part of a description or search
 * response. FromByteArray walks the bytes one block at a time through DibFactory. It keeps the
 * last block seen of each of three typed kinds in its own field and adds every other block to
 * UntypedDibs. ToByteArray writes them in a fixed order: device info, supported service families,
 * extended info, then untyped blocks, which can differ from the order received. Length adds up the
 * present blocks so that callers can size buffers.
 */
using System.Collections.Generic;
using System.Linq;

namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    internal class DeviceInfoContainer
    {
        /// <summary>
        /// Only ever added to and never cleared here, so parsing twice into one instance
        /// accumulates blocks.
        /// </summary>
        public readonly List<DeviceInformationBlock> UntypedDibs = new List<DeviceInformationBlock>();
        public DeviceInfoDescription DeviceInfo;
        public ExtendedDeviceInformation ExtendedDeviceInfo;
        public SupportedServiceFamilies SupportedServiceFamilies;

        public int Length
        {
            get
            {
                var len = 0;
                if(DeviceInfo != null)
                {
                    len += DeviceInfo.Length;
                }
                if (SupportedServiceFamilies != null)
                {
                    len += SupportedServiceFamilies.Length;
                }
                if (ExtendedDeviceInfo != null)
                {
                    len += ExtendedDeviceInfo.Length;
                }
                if (UntypedDibs != null)
                {
                    len += UntypedDibs.Sum(dib => dib.Length);
                }
                return len;
            }
        }

        public void FromByteArray(byte[] data, int index)
        {
            // Stops when fewer than three bytes remain from index. For example, with 70 bytes and
            // index 68, 70 < 70 is false and the loop ends.
            while(index + 2 < data.Length)
            {
                var dib = DibFactory.CreateDib(data, index);
                // A block of zero length would never advance index, so it ends the loop just as an
                // unparseable block does.
                if (dib == null || dib.Length == 0)
                {
                    break;
                }
                var infoDesc = dib as DeviceInfoDescription;
                if (infoDesc != null)
                {
                    DeviceInfo = infoDesc;
                }
                else
                {
                    var supSvcFam = dib as SupportedServiceFamilies;
                    if (supSvcFam != null)
                    {
                        SupportedServiceFamilies = supSvcFam;
                    }
                    else
                    {
                        var extInfo = dib as ExtendedDeviceInformation;
                        if (extInfo != null)
                        {
                            ExtendedDeviceInfo = extInfo;
                        }
                        else
                        {
                            UntypedDibs.Add(dib);
                        }
                    }
                }

                // Moves to the next block using the parsed block's own Length.
                index += dib.Length;
            }
        }

        /// <summary>
        /// The target must have room for index + Length bytes. Null typed fields are skipped, so
        /// nothing is reserved for them.
        /// </summary>
        public void ToByteArray(byte[] data, int index)
        {
            if(DeviceInfo != null)
            {
                DeviceInfo.ToByteArray(data, index);
                index += DeviceInfo.Length;
            }
            if (SupportedServiceFamilies != null)
            {
                SupportedServiceFamilies.ToByteArray(data, index);
                index += SupportedServiceFamilies.Length;
            }
            if (ExtendedDeviceInfo != null)
            {
                ExtendedDeviceInfo.ToByteArray(data, index);
                index += ExtendedDeviceInfo.Length;
            }
            foreach (var dib in UntypedDibs)
            {
                dib.ToByteArray(data, index);
                index += dib.Length;
            }
        }
    }
}
