namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// Acknowledge for KNX/IP tunneling requests
    /// TechCode 03_08_04, 7.8.4
    /// </summary>
    internal class TunnelingAck : HeaderWithConnection
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TunnelingAck"/> class.
        /// </summary>
        public TunnelingAck()
            : base(ServiceTypeId.TunnelingAck)
        {
            // An ack consists of the connection header alone and has no body.
            TotalLength = (ushort)HeaderWithConnection.FullHeaderLength;
        }

        /// <summary>
        /// Determines whether data is of the specified type (matches ServiceTypeId).
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        public static bool IsOfType(byte[] data)
        {
            // The length must match exactly, so any trailing bytes make this return false.
            return data.Length == HeaderWithConnection.FullHeaderLength && Header.IsValidHeader(data)
                   && Header.MakeUShort(data, 2) == (ushort)ServiceTypeId.TunnelingAck;
        }
    }
}
