/*
 * Turns the bytes at an offset into a device information block. The type code byte at index+1
 * selects one of four typed block classes. If the code is not mapped, or that class rejects the
 * bytes, an UntypedDib is tried instead. Null is returned when that also fails or when fewer than
 * three bytes remain.
 */
using System;
using System.Collections.Generic;

namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    internal class DibFactory
    {
        private static readonly Dictionary<DescriptionTypeCode, Type> _wellKnownDibs = new Dictionary<DescriptionTypeCode, Type>
        {
            {DescriptionTypeCode.DeviceInfo, typeof(DeviceInfoDescription)},
            {DescriptionTypeCode.SuppSvcFamilies, typeof(SupportedServiceFamilies)},
            {DescriptionTypeCode.TunnelingInfo, typeof(TunnelingInformation)},
            {DescriptionTypeCode.ExtendedDeviceInfo, typeof(ExtendedDeviceInformation)},
        };

        public static DeviceInformationBlock CreateDib(byte[] data, int index)
        {
            // Uses the same bound as DeviceInfoContainer's loop: index+2 must lie inside the
            // array.
            if (index + 2 >= data.Length)
            {
                return null;
            }
            var typeCode = (DescriptionTypeCode) data[index + 1];
            if (_wellKnownDibs.ContainsKey(typeCode))
            {
                // A new instance is created by reflection on every call, so each mapped class
                // needs a public parameterless constructor.
                var aDib = (DeviceInformationBlock) Activator.CreateInstance(_wellKnownDibs[typeCode]);
                if (aDib.FromByteArray(data, index))
                {
                    return aDib;
                }
            }

            //default assume is "untyped" block
            var untypedDib = new UntypedDib();
            if (untypedDib.FromByteArray(data, index))
            {
                return untypedDib;
            }
            return null;
        }
    }
}
