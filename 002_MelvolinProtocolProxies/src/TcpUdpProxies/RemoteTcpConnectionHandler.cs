/*
 * Bridges one accepted local TcpClient to one TcpConnection opened through the MELVOLIN client.
 * After ConnectAsync succeeds, a dedicated thread starts an async loop that copies each local read
 * into TcpConnection.SendAsync. Remote data arrives through the DataReceived handler RemoteData,
 * which writes it to the local stream. LocalClient and TcpConnection are shared between both
 * directions, swapped under _lockObject, and set to null by CloseConnection. CloseConnection runs
 * its teardown once and then reports to the owner's callback. The owner is expected to call
 * SetAddNotificationHandlerCalled, because the callback task waits for that signal.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Melvolin.ManagedClient;
using Melvolin.ManagedClient.Internal;

namespace Melvolin.ProtocolProxies.TcpUdpProxies
{
    internal class RemoteTcpConnectionHandler : IDisposable
    {
        private static readonly IAnyLog Log = Logging.GetLogger(typeof(RemoteTcpConnectionHandler));
        /// <summary>
        /// Guards reads and swaps of LocalClient and TcpConnection. Without it, a remote write or a
        /// local send could use an object that CloseConnection is closing at the same moment.
        /// </summary>
        private readonly object _lockObject = new object();
        /// <summary>
        /// Cancelled only by CloseConnection. It doubles as the "already closing" flag and aborts a
        /// pending local ReadAsync.
        /// </summary>
        private readonly CancellationTokenSource _stopToken = new CancellationTokenSource();
        private readonly Action<RemoteTcpConnectionHandler> _onConnectionClosed;
        private readonly TcpConnectionSendOptions _sendOptions;
        /// <summary>
        /// Waited on for up to 100 ms by the close task before _onConnectionClosed is invoked.
        /// </summary>
        private readonly ManualResetEvent _addNotificationHandlerCalled = new ManualResetEvent(false);
        private Thread _commThread;

        public RemoteTcpConnectionHandler(TcpConnection connection, TcpClient localClient, Action<RemoteTcpConnectionHandler> onConnectionClosed,
            TcpConnectionSendOptions sendOptions)
        {
            TcpConnection = connection;
            LocalClient = localClient;
            // Both endpoints are captured as strings now, so ToString still works after
            // LocalClient has been closed and set to null.
            LocalEndPointInfo = LocalClient.Client.LocalEndPoint.ToString();
            LocalClientEndPointInfo = localClient.Client.RemoteEndPoint.ToString();
            _onConnectionClosed = onConnectionClosed;
            _sendOptions = sendOptions;
            // Removed again in CloseConnection, after the remote connection has been closed.
            connection.DataReceived += RemoteData;
        }

        public override string ToString()
        {
            return LocalClientEndPointInfo + " via " + LocalEndPointInfo + " to " + RemoteEndPointInfo;
        }

        public string LocalEndPointInfo { get; }
        public string LocalClientEndPointInfo { get; }
        /// <summary>
        /// Populated once connected!
        /// </summary>
        public string RemoteEndPointInfo { get; private set; }
        public TcpConnection TcpConnection { get; private set; }
        public TcpClient LocalClient { get; private set; }
        /// <inheritdoc />
        public bool SupportsUnconfirmedSend => TcpConnection.SupportsUnconfirmedSend;

        /// <inheritdoc />
        public void Dispose()
        {
            Log.DebugFormat("{0} - disposing", this);
            // Dispose returns at once; the close and the wait for the thread run on the thread
            // pool.
            Task.Run(async () =>
            {
                // Close should not block but only trigger teardown tasks via OnConnectionClosed
                await CloseConnection();

                // Allow OnConnectionClosed time to publish an assigned connection and wait for
                // communication thread to become idle/close
                if (_commThread != null)
                {
                    // Waits up to 3000 ms for the thread; if it is still alive after that, it is
                    // aborted.
                    if (!_commThread.Join(3000))
                    {
                        Log.FatalFormat("{0} - failed to stop tcp handler, terminating now", this);
                        _commThread.Abort();
                    }
                    _commThread = null;
                }
            });
        }

        /// <summary>
        /// Returns true only if the remote connect succeeded. On failure, TcpConnection is disposed
        /// and set to null, so a later CloseConnection ends at the null check.
        /// </summary>
        public async Task<bool> ConnectAsync(IPAddress remoteIp, ushort remotePort)
        {
            try
            {
                await TcpConnection.ConnectAsync(remoteIp, remotePort);
                // Set only after the connect succeeds, which is why the property comment says it
                // is populated once connected.
                RemoteEndPointInfo = new IPEndPoint(remoteIp, remotePort).ToString();
                // Each send option overrides the connection's value only when it is set; unset
                // options leave the TcpConnection defaults in place.
                if (_sendOptions.MaxChunkPacketSize.HasValue)
                {
                    TcpConnection.MaxChunkPacketSize = _sendOptions.MaxChunkPacketSize.Value;
                }
                if (_sendOptions.SendWindowSize.HasValue)
                {
                    TcpConnection.SendWindowSize = _sendOptions.SendWindowSize.Value;
                }
                // The thread only starts the read loop, so it ends early and the loop carries on as
                // tasks; an exception the loop lets through is logged, not left to end the process.
                _commThread = new Thread(() => LocalConnectionReadThread().ContinueWith(
                            t => Log.FatalFormat("{0} - fatal ex in CommThread: {1}", this, t.Exception), TaskContinuationOptions.OnlyOnFaulted))
                        { Name = $"TCP proxy com thread for {LocalClient?.Client.LocalEndPoint}" };
                _commThread.Start();
            }
            catch (System.Exception e)
            {
                Log.ErrorFormat("{3} - failed to open TCP connection to {0}:{1} ({2})", remoteIp, remotePort, e.Message, this);
                TcpConnection?.Dispose();
                TcpConnection = null;
                _addNotificationHandlerCalled.Set(); // for correct disposing
            }
            // A failed connect has set TcpConnection to null, so the result is false.
            return TcpConnection != null;
        }

        /// <summary>
        /// Continuously reads data from the local socket and forwards it to the connection.
        /// </summary>
        private async Task LocalConnectionReadThread()
        {
            int bytesRead;
            // LocalClient can already be null if a close ran before this loop started.
            NetworkStream stream = LocalClient?.GetStream();
            if (stream == null)
            {
                return;
            }

            // 100 000 ms, that is 100 s. A read that fails with SocketError.TimedOut continues the
            // loop instead of closing.
            stream.ReadTimeout = 100000;
            // Each forwarded chunk holds at most 10 000 bytes, so a 25 000-byte local burst is
            // sent as three or more SendAsync calls.
            byte[] buffer = new byte[10000];
            while (!_stopToken.IsCancellationRequested && LocalClient != null)
            {
                try
                {
                    // Passing the stop token lets CloseConnection's Cancel end a pending read,
                    // which shows up as OperationCanceledException below.
                    bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, _stopToken.Token);
                }
                catch (System.IO.IOException e)
                {
                    if (e.InnerException is SocketException socketException)
                    {
                        if (socketException.SocketErrorCode == SocketError.TimedOut)
                        {
                            continue;
                        }
                        // Interrupt or reset by the peer is an expected close and is logged at
                        // debug level only. Any other IOException falls through to the fatal log,
                        // and the connection is closed either way.
                        if (socketException.SocketErrorCode == SocketError.Interrupted ||
                            socketException.SocketErrorCode == SocketError.ConnectionReset)
                        {
                            Log.DebugFormat("{0} - closing down local TCP proxy socket because local read failed", this);
                            await CloseConnection();
                            break;
                        }
                    }
                    Log.FatalFormat("{0} - fatal ex in CommThread: {1}", this, e.Message);
                    await CloseConnection();
                    break;
                }
                catch (System.ObjectDisposedException)
                {
                    Log.DebugFormat("{0} - closing down local TCP proxy socket because the stream has been disposed", this);
                    await CloseConnection();
                    break;
                }
                catch (OperationCanceledException)
                {
                    Log.DebugFormat("{0} - closing down local TCP proxy socket because read has been canceled", this);
                    await CloseConnection();
                    break;
                }
                if (bytesRead > 0)
                {
                    // The buffer is reused by the next read, so each send gets its own array of
                    // exactly bytesRead bytes.
                    byte[] data = new byte[bytesRead];
                    System.Array.Copy(buffer, 0, data, 0, bytesRead);
                    if (Log.IsDebugEnabled)
                    {
                        Log.DebugFormat("{4} - rec local data {3} bytes for {0}:{1}: {2}", TcpConnection?.RemoteAddress,
                            TcpConnection?.RemotePort,
                            data.ByteArrayToString(16), data.Length, this);
                    }
                    TcpConnection tcpConnection;
                    lock (_lockObject)
                    {
                        tcpConnection = TcpConnection; // copy to use outside of lock
                    }
                    // A null connection means CloseConnection has already taken it. A false send
                    // result also ends the loop and closes.
                    if (tcpConnection == null || !await tcpConnection.SendAsync(data).GetAsyncBoolResult())
                    {
                        Log.DebugFormat("{0} - Send failed, connection closed", this);
                        await CloseConnection();
                        break;
                    }
                }
                else
                {
                    // A zero-byte read means the local peer has shut down its sending side.
                    Log.DebugFormat("{0} - local client closed connection", this);
                    await CloseConnection();
                    break;
                }
            }
        }

        /// <summary>
        /// Closes the remote and local sockets and calls OnConnectionClosed from the ctor.
        /// </summary>
        private async Task CloseConnection()
        {
            Log.DebugFormat("{0} - CloseConnection", this);
            // Makes a repeated call a no-op: only the first call gets past this point and cancels
            // the token.
            if (_stopToken.IsCancellationRequested)
            {
                return;
            }
            _stopToken.Cancel();
            TcpConnection tcpConnection;
            lock (_lockObject)
            {
                if (LocalClient != null)
                {
                    // The local side is closed inside the lock, so a concurrent RemoteData sees
                    // LocalClient as null and skips the write.
                    LocalClient.Close();
                    LocalClient = null;
                }
                // This guard allows CloseConnection to be called twice safely and is used by Dispose()/IDispose pattern
                if (TcpConnection == null)
                {
                    return;
                }
                tcpConnection = TcpConnection;
                TcpConnection = null;
            }

            Log.DebugFormat("{0} - closing client", this);
            // A close the hub does not answer in time is logged and the teardown goes on, so the
            // close handler still runs.
            await tcpConnection.CloseAsync().GetAsyncBoolResult();
            // Unsubscribed only after the close, so data arriving during the close still reaches
            // RemoteData. There it is dropped, because LocalClient is already null.
            tcpConnection.DataReceived -= RemoteData;
            tcpConnection.Dispose();
            // Fire-and-forget: CloseConnection does not wait for the owner's callback. It also
            // does not wait for the up to 100 ms the callback task may spend waiting for the
            // notification signal.
            _ = Task.Run(() =>
            {
                if (!_addNotificationHandlerCalled.WaitOne(100))
                {
                    Log.FatalFormat("{0} - add notification handler called event not set", this);
                }
                Log.DebugFormat("calling close handler");
                // publish handler
                _onConnectionClosed(this);
                // Disposed here, by its only waiter, since a Dispose may run while this waits.
                _addNotificationHandlerCalled.Dispose();
            });
        }

        /// <summary>
        /// Null or empty remote data is treated as the remote side closing, and it tears down the
        /// local side too.
        /// </summary>
        private void RemoteData(IGeneralTcpConnection tcpConnection, byte[] data)
        {
            if (Log.IsDebugEnabled)
            {
                if (data == null || data.Length == 0)
                {
                    Log.DebugFormat("{0} - closing as RemoteData provided data.Length == 0", this);
                }
                else
                {
                    Log.DebugFormat("{5} - forwarding {0} bytes from {1}:{2} to {3}: {4}", data.Length, tcpConnection.RemoteAddress,
                        tcpConnection.RemotePort, LocalClient?.Client?.LocalEndPoint, data.ByteArrayToString(32), this);
                }
            }
            bool closeLocal = false;
            if (data != null && data.Length > 0)
            {
                lock (_lockObject)
                {
                    if (LocalClient != null)
                    {
                        try
                        {
                            // The synchronous write runs under the lock, so it cannot overlap
                            // CloseConnection closing LocalClient. A slow local reader therefore
                            // holds the lock for the length of the write.
                            LocalClient.GetStream().Write(data, 0, data.Length);
                        }
                        catch (System.Exception e)
                        {
                            Log.WarnFormat("{1} - closing connection due to write exception on local client: {0}", e, this);
                            closeLocal = true;
                        }
                    }
                    else
                    {
                        Log.DebugFormat("{0} - failed to send date in OnRemoteData as client was just closed", this);
                    }
                }
            }
            else
            {
                closeLocal = true;
            }
            if (closeLocal)
            {
                Log.DebugFormat("{0} - Connection closed indication for connection", this);
                // The close is started but not awaited, because this event handler is synchronous.
                _ = CloseConnection();
            }
        }

        /// <summary>
        /// Called by the owner to release the close task. Until it is called, every close waits the
        /// full 100 ms and logs a fatal message.
        /// </summary>
        public void SetAddNotificationHandlerCalled()
        {
            _addNotificationHandlerCalled.Set();
        }
    }
}
