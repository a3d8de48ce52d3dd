using System.Collections.Generic;

namespace Melvolin.ManagedClient.MelvolinMessages
{
    /// <summary>
    /// First message of a client session: tells the hub who connects and for which service; the
    /// hub answers with a <see cref="ClientHelloResponse"/>.
    /// </summary>
    internal sealed class ClientHelloRequest : MelvolinMessage
    {
        private readonly string _userAgent;
        private readonly string _fullServiceId;
        private readonly string _sessionTicket;

        public ClientHelloRequest(string userAgent, string fullServiceId, string sessionTicket)
            : base(Opcode.HelloClientRequest)
        {
            _userAgent = userAgent;
            _fullServiceId = fullServiceId;
            _sessionTicket = sessionTicket;
        }

        protected override void WriteFields(List<byte> data)
        {
            WriteStringField(data, _userAgent);
            WriteStringField(data, _fullServiceId);
            WriteStringField(data, _sessionTicket);
        }

        public override string ToString()
        {
            // The session ticket is a credential and stays out of the log.
            return $"{base.ToString()}, UserAgent={_userAgent}, ServiceId={_fullServiceId}";
        }
    }
}
