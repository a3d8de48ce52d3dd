using System.Collections.Generic;

namespace Melvolin.ManagedClient.MelvolinMessages
{
    /// <summary>
    /// Sends one chunk of data on a TCP socket; the hub confirms it with a
    /// <see cref="TcpSendResponse"/>.
    /// </summary>
    internal sealed class TcpSendRequest : MelvolinMessageWithSocket
    {
        private readonly byte[] _data;

        public TcpSendRequest(byte[] data)
            : base(Opcode.SendTcpRequest)
        {
            _data = data;
        }

        protected override void WriteFields(List<byte> data)
        {
            data.AddRange(_data);
        }

        public override string ToString()
        {
            return $"{base.ToString()}, Data={_data.Length} bytes";
        }
    }
}
