/*
 * Event data carrying the payload bytes of one complete binary WebSocket message.
 */
using System;

namespace Melvolin.ManagedClient.WebSocket.Events
{
    internal class BinaryFrameEventArgs : EventArgs
    {
        public BinaryFrameEventArgs(byte[] payload)
        {
            Payload = payload;
        }

        public byte[] Payload { get; }
    }
}
