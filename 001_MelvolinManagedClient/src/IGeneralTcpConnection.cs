using System;
using System.Net;
using System.Threading.Tasks;
using System.Threading;

namespace Melvolin.ManagedClient
{
    /// <summary>
    /// An IP connection that is either TCP or a wrapper around TCP, such that it supports communication
    /// through PortalClient using TCP over WebSocket with TLS
    /// </summary>
    public interface IGeneralTcpConnection : IDisposable
    {
        /// <summary>
        /// Opens the connection to the given host or address and port. Port is a ushort, so only
        /// values from 0 to 65535 can be passed.
        /// </summary>
        Task ConnectAsync(string ipAddressOrHostname, ushort port);
        /// <summary>
        /// How long this waits before returning depends on IsSendConfirmed. With it false, a
        /// successful return only means the data reached the buffer, not that it was delivered.
        /// </summary>
        Task SendAsync(byte[] data);

        /// <summary>
        /// The first argument is the connection that received the data, so a single handler can
        /// serve several connections.
        /// </summary>
        event Action<IGeneralTcpConnection, byte[]> DataReceived;

        /// <summary>
        /// Returns the IP address of the remote (server) endpoint
        /// </summary>
        IPAddress RemoteAddress { get; }

        /// <summary>
        /// Returns the port number of the remote (server) endpoint
        /// </summary>
        ushort RemotePort { get; }

        /// <summary>
        /// Returns the (RemoteAddress - RemotePort) endpopint.
        /// </summary>
        IPEndPoint RemoteEndPoint { get; }

        /// <summary>
        /// Returns the IP address of the local (client) endpoint
        /// </summary>
        IPAddress LocalAddress { get; }

        /// <summary>
        /// Returns the port number of the local (client) endpoint
        /// </summary>
        ushort LocalPort { get; }

        /// <summary>
        /// Returns true if the client supports unconfirmed send
        /// </summary>
        bool SupportsUnconfirmedSend { get; }

        /// <summary>
        /// Indicates whether SendAsync() needs to wait for confirmation that something is added to
        /// the send window.
        /// If false, SendAsync() just adds the data to the buffer and returns. The sent data might
        /// not be sent, or, in the event of connection failure, might be discarded before it is
        /// sent. Also, an exception thrown on SendAsync() indicates that the call wasn't able to
        /// add the data to the send buffer, but says nothing about whether it could be sent later
        /// (i.e. make it through).
        /// If true, SendAsync() will not return until there is one, larger or equal size free space
        /// in the window and the data has been added. In the event on failure it will throw an
        /// exception indicating the nature of the error. As a result it is possible to confirm that
        /// the application layer has provided sufficient buffering to do e.g. a once-only retry.
        /// On the inside SendAsync() will only return after it can confirm that it added the item
        /// to the send queue. In the WebSocket implementation, this means awaiting an
        /// ArraySegment{byte} send on the socket.
        /// An exception thrown on SendAsync() indicates that the call wasn't able to add the data
        /// to the send queue.
        /// </summary>
        bool IsSendConfirmed { get; set; }

        /// <summary>
        /// Gets or sets the maximum chunk or frame packet size
        /// </summary>
        int MaxChunkPacketSize { get; set; }

        /// <summary>
        /// Gets or sets the send window size. A send window size of 0 means that there is no limit to the window size.
        /// </summary>
        int SendWindowSize { get; set; }

        /// <summary>
        /// Gets the state of the connection
        /// </summary>
        ConnectionState State { get; }

        /// <summary>
        /// Close the connection
        /// </summary>
        Task CloseAsync();

        /// <summary>
        /// Make sure all data that have been sent is processed.
        /// </summary>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        Task FlushAsync(CancellationToken cancellationToken);

    }
}
