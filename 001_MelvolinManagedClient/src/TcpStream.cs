/*
 * Turns a connection that pushes received chunks through its DataReceived event and sends with
 * SendAsync into a blocking, forward-only Stream, such as the one SslStream wraps for TLS. The
 * event handler queues each chunk under _readBufferLock and signals _dataReceivedEvent, and a
 * zero-length chunk marks the close and sets _closeSignaled. Read blocks on both events through
 * WaitAny until it can copy bytes from the head chunk or sees the close. Write copies the caller's
 * bytes and blocks until the connection's SendAsync finishes. The queued and read byte counters
 * are compared when the connection closes and when the stream is disposed, so unread data gets
 * logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Melvolin.ManagedClient
{
    /// <summary>
    /// stream instance holding TCP receiving/sending logic
    /// </summary>
    internal sealed class TcpStream : Stream
    {
        /// <summary>
        /// Holds one received chunk plus a read cursor, so a Read smaller than the chunk can resume
        /// where the last one stopped.
        /// </summary>
        private class BufferWithPosition
        {
            private readonly byte[] _data;
            private int _position;

            public BufferWithPosition(byte[] data)
            {
                _data = data;
                _position = 0;
            }

            /// <summary>
            /// how many bytes are left to read until depletion
            /// </summary>
            public int LengthLeft => _data.Length - _position;

            public byte[] Data => _data;

            public int Position => _position;

            /// <summary>
            /// walk forward
            /// </summary>
            /// <param name="bytes">by how many bytes</param>
            /// <returns>is empty now?</returns>
            public bool Consume(int bytes)
            {
                // There is no bounds check; DequeueFromReadBuffer passes at most LengthLeft, so
                // the position never runs past the array, and a true result tells it to dequeue
                // the chunk.
                _position += bytes;
                return LengthLeft == 0;
            }
        }

        private static readonly IAnyLog Log = Logging.GetLogger(typeof(TcpStream));

        private readonly IGeneralTcpConnection _tcpConnection;

        /// <summary>
        /// the buffer where all data received is stored
        /// </summary>
        private readonly Queue<BufferWithPosition> _readDataQueue = new Queue<BufferWithPosition>();

        /// <summary>
        /// if we are supposed to close
        /// </summary>
        private readonly ManualResetEvent _closeSignaled = new ManualResetEvent(false);

        /// <summary>
        /// Lock object for the internal read buffer queue
        /// </summary>
        private readonly object _readBufferLock = new object();

        /// <summary>
        /// Whether or not our read thread has anything to process,
        /// or we need to shut it down
        /// </summary>
        private readonly AutoResetEvent _dataReceivedEvent = new AutoResetEvent(false);

        /// <summary>
        /// count of read bytes
        /// </summary>
        private int _bytesRead = 0;

        /// <summary>
        /// count of queued bytes
        /// </summary>
        private int _bytesQueued = 0;

        /// <summary>
        /// array of wait handles for multiple event wait
        /// </summary>
        private readonly WaitHandle[] _waitHandles;

        /// <summary>
        /// Subscribing here means data arriving before the first Read is already queued; the
        /// wait-handle array is reused by every WaitAny so a blocked reader wakes on either close
        /// or new data.
        /// </summary>
        public TcpStream(IGeneralTcpConnection tcpConnection)
        {
            _tcpConnection = tcpConnection;
            _tcpConnection.DataReceived += TcpConnectionOnDataReceived;

            _waitHandles = new WaitHandle[] { _closeSignaled, _dataReceivedEvent };
        }

        /// <summary>
        /// multi-language description
        /// </summary>
        public override string ToString()
        {
            return string.Format("TcpStream {0}:{1} - {2}",
                _tcpConnection.LocalAddress, _tcpConnection.LocalPort, _tcpConnection.RemoteEndPoint);
        }

        private void TcpConnectionOnDataReceived(IGeneralTcpConnection sender, byte[] data)
        {
            // A zero-length chunk is the close notification, not data.
            if (data.Length == 0)
            {
                // A difference means the consumer has not read everything yet; the queue is kept,
                // so Read can still drain those bytes before it returns 0.
                if (_bytesQueued != _bytesRead)
                {
                    Log.InfoFormat(
                        "{2} - plain TCP close event received with {0} bytes queued and {1} bytes read",
                        _bytesQueued,
                        _bytesRead,
                        this);
                }

                _closeSignaled.Set();
            }
            else
            {
                lock (_readBufferLock)
                {
                    _bytesQueued += data.Length;
                    _readDataQueue.Enqueue(new BufferWithPosition(data));
                }

                Log.DebugFormat(
                    "{2} - TCP data event received with now {0} bytes queued and {1} bytes read",
                    _bytesQueued,
                    _bytesRead.ToString(),
                    this);
            }

            // Set in both branches so a reader blocked in WaitAny wakes either to take the new
            // chunk or to notice the close.
            _dataReceivedEvent.Set();
        }

        public override void Flush()
        {
            _tcpConnection.FlushAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        public override async Task FlushAsync(CancellationToken cancellationToken)
        {
            await _tcpConnection.FlushAsync(cancellationToken);
        }

        /// <summary>
        /// Closes the connection first; base.Close then runs Dispose(true), which disposes the
        /// connection as well.
        /// </summary>
        public override void Close()
        {
            if (_tcpConnection != null)
            {
                _tcpConnection.CloseAsync().GetAwaiter().GetResult();
            }

            base.Close();
        }

        /// <summary>
        /// Each call returns bytes from only the head chunk. Example: chunks of 10 and 20 bytes
        /// with count 15 give 10, then 15, then 5. It returns 0 only once the close is signalled
        /// and the queue is empty.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            // A zero-byte read (SslStream waits for data with one) returns once data is queued or
            // the connection has closed; the loop below would never find data to return for it.
            if (count == 0)
            {
                // With no data and no close, a count of zero would otherwise return at once; this
                // waits until either is true without consuming anything.
                while (!HasQueuedData() && !_closeSignaled.WaitOne(0))
                {
                    WaitHandle.WaitAny(_waitHandles);
                }

                return 0;
            }

            int bytesReadFromBuffer;
            do
            {
                bytesReadFromBuffer = DequeueFromReadBuffer(buffer, offset, count);
                // WaitOne(0) only polls the close event; the thread blocks in WaitAny only when
                // nothing was copied and the stream is still open.
                if ((bytesReadFromBuffer == 0) && !_closeSignaled.WaitOne(0))
                {
                    WaitHandle.WaitAny(_waitHandles);
                }
            }
            while ((bytesReadFromBuffer == 0) && !_closeSignaled.WaitOne(0));

            if (Log.IsDebugEnabled)
            {
                // Taken so the queue is not enumerated while the event handler is adding to it.
                lock (_readBufferLock)
                {
                    Log.DebugFormat(
                        "{4} - Read state: count {0}, queue {1}, bytes {2}, stop {3}",
                        bytesReadFromBuffer,
                        _readDataQueue.Count,
                        _readDataQueue.Select(b => b.LengthLeft).Sum(),
                        _closeSignaled.WaitOne(0),
                        this);
                }
            }

            _bytesRead += bytesReadFromBuffer;
            return bytesReadFromBuffer;
        }

        private bool HasQueuedData()
        {
            lock (_readBufferLock)
            {
                return _readDataQueue.Count > 0;
            }
        }

        /// <summary>
        /// Copies under the lock and returns 0 when the queue is empty.
        /// </summary>
        private int DequeueFromReadBuffer(byte[] buffer, int offset, int count)
        {
            int bytesRead = 0;

            lock (_readBufferLock)
            {
                if (_readDataQueue.Count > 0)
                {
                    var first = _readDataQueue.Peek();
                    bytesRead = Math.Min(count, first.LengthLeft);
                    Array.Copy(first.Data, first.Position, buffer, offset, bytesRead);
                    if (first.Consume(bytesRead))
                    {
                        _readDataQueue.Dequeue();
                    }
                }
            }

            return bytesRead;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // The slice is copied before sending, so the caller may reuse its buffer; GetResult
            // blocks until the send ends and rethrows any error from it.
            var writeBuffer = new byte[count];
            Array.Copy(buffer, offset, writeBuffer, 0, writeBuffer.Length);
            Task.Run(async () =>
            {
                await _tcpConnection.SendAsync(writeBuffer);
            }).GetAwaiter().GetResult();
            Log.DebugFormat("{0} - sent {1} bytes", this, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            Log.DebugFormat(
                "{2} - closing with {0} bytes queued and {1} bytes read",
                _bytesQueued,
                _bytesRead,
                this);

            // Bytes still queued at dispose were never read by the consumer.
            if (_bytesQueued != _bytesRead)
            {
                Log.FatalFormat("{0} - diff bytes {1}", this, _bytesQueued - _bytesRead);
            }

            _tcpConnection.Dispose();
            base.Dispose(disposing);
        }

#region Stream implementation

        /// <summary>
        /// The stream is forward-only: Length, Position, Seek and SetLength all throw
        /// NotSupportedException.
        /// </summary>
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

#endregion
    }
}
