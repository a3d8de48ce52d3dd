/*
 * Event data carrying the application payload of a received ping or pong frame.
 */
using System;

namespace Melvolin.ManagedClient.WebSocket.Events
{
    internal class PingPongEventArgs : EventArgs
    {
        public PingPongEventArgs( byte[] payload )
        {
            Payload = payload;
        }

        public byte[] Payload { get; }
    }
}
