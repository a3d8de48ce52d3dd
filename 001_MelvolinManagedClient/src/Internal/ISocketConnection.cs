using Melvolin.ManagedClient.MelvolinMessages;

namespace Melvolin.ManagedClient.Internal
{
    /// <summary>
    /// Socket-level view of Tunnel. Encapsulates any use of Tunnel in TunnelAsSocket.
    /// </summary>
    internal interface ISocketConnection
    {
        /// <summary>
        /// Gets the id of this socket, used by the service protocol
        /// </summary>
        /// <value>The socket number</value>
        ushort Socket { get; }

        /// <summary>
        /// Gets the port value that was originally used to set up the association.
        /// </summary>
        ushort Port { get; }

        /// <summary>
        /// Gets the protocol value (must be UDP or TCP) that was originally used to set up the association.
        /// </summary>
        IpProtocol Protocol { get; }

        /// <summary>
        /// Called when an melvolinMessageWithSocket is received.
        /// An ISocketConnection should re-implement this method to forward the data to the outside.
        /// </summary>
        /// <param name="msg">the packet</param>
        void OnMessageFromRemote(MelvolinMessageWithSocket msg);

        /// <summary>
        /// Called from TunnelAsSocket.cs when a tunnel times out or restarts, or the service
        /// otherwise sends an unsolicited info message that the conection has been closed.
        /// When this method is called, the ISocketConnection instance is invalidated and should
        /// no longer be used.
        /// </summary>
        void ForceClose();
    }
}
