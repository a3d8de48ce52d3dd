using System.Collections.Generic;
using System.Net;

namespace Melvolin.ManagedClient.MelvolinMessages
{
    /// <summary>
    /// Asks the hub to listen for TCP connections on the site; sent with socket 0, the hub answers
    /// with a <see cref="TcpServerStartResponse"/> that carries the listening socket.
    /// </summary>
    internal sealed class TcpServerStartRequest : MelvolinMessageWithSocket
    {
        private readonly IPAddress _ipAddress;
        private readonly ushort _port;

        public TcpServerStartRequest(IPAddress ipAddress, ushort port)
            : base(Opcode.StartTcpServerRequest)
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
