/*
 * Tracks one sent message that is waiting for its reply. It holds the message id, the expected
 * response type and an initially unsignaled ManualResetEvent, which SetResponse signals once the
 * reply is stored.
 */
using System;

namespace Melvolin.ManagedClient
{
    internal class OpenMelvolinMessageEntry
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public OpenMelvolinMessageEntry(byte messageId, Type responseType)
        {
            MessageId = messageId;
            ResponseType = responseType;
            Event = new System.Threading.ManualResetEvent(false);
            Response = null;
        }

        public byte MessageId { get; }

        public Type ResponseType { get; }

        public System.Threading.ManualResetEvent Event { get; }

        public MelvolinMessages.MelvolinMessage Response { get; private set; }

        public override string ToString()
        {
            return $"open message id={MessageId}, expected resp={ResponseType}";
        }

        public void SetResponse(MelvolinMessages.MelvolinMessage msg)
        {
            // Response is stored before the event is set, so a thread woken by the event finds the
            // reply already in place.
            Response = msg;
            Event.Set();
        }
    }
}
