using System.Collections.Generic;

namespace Melvolin.ManagedClient.MelvolinMessages
{
    /// <summary>
    /// Asks the hub to resolve a host name on the site; an empty name asks for the site's own
    /// address. The hub answers with a <see cref="GetHostByNameResponse"/>.
    /// </summary>
    internal sealed class GetHostByNameRequest : MelvolinMessage
    {
        private readonly string _hostname;

        public GetHostByNameRequest(string hostname)
            : base(Opcode.GetHostByNameRequest)
        {
            _hostname = hostname;
        }

        protected override void WriteFields(List<byte> data)
        {
            WriteStringField(data, _hostname);
        }

        public override string ToString()
        {
            return $"{base.ToString()}, Hostname={_hostname}";
        }
    }
}
