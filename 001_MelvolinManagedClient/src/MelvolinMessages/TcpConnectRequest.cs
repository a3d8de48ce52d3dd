using System.Collections.Generic;
using System.Net;

namespace Melvolin.ManagedClient.MelvolinMessages
{
    /// <summary>
    /// Asks the hub to open a TCP connection on the site; sent with socket 0, the hub answers with
    /// a <see cref="TcpConnectResponse"/> that carries the new socket.
    /// </summary>
    internal sealed class TcpConnectRequest : MelvolinMessageWithSocket
    {
        private readonly IPAddress _ipAddress;
        private readonly ushort _port;

        public TcpConnectRequest(IPAddress ipAddress, ushort port)
            : base(Opcode.ConnectTcpRequest)
        {
            _ipAddress = ipAddress;
            _port = port;
        }

        protected override void WriteFields(List<byte> data)
        {
            WriteUint16Field(data, _port);
            WriteIpAddressField(data, _ipAddress);
        }

        public override string ToString()
        {
            return $"{base.ToString()}, IP={_ipAddress}, Port={_port}";
        }
    }
}
