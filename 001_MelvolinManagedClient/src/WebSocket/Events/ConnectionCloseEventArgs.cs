/*
 * Event data for a closed connection: close code plus optional reason, null when none was given;
 * ToString prints them as code/reason.
 */
using System;
using Melvolin.ManagedClient.WebSocket.Common;

namespace Melvolin.ManagedClient.WebSocket.Events
{
    internal class ConnectionCloseEventArgs : EventArgs
    {
        public ConnectionCloseEventArgs(WebSocketCloseCode code, string reason)
        {
            Code = code;
            Reason = reason;
        }

        public override string ToString( )
        {
            return $"{Code}/{Reason}";
        }

        public WebSocketCloseCode Code { get; }
        public string Reason { get; }
    }
}
