/*
 * Holds the client's registered sockets in a list guarded by one lock, so lookups, adds and
 * removes from different threads see a consistent list. Lookups return the first match in
 * insertion order: by socket number, or for a socket without a number yet, by port and protocol.
 * On connection loss every socket is force-closed from a snapshot.
 */
using System.Collections.Generic;
using System.Linq;


namespace Melvolin.ManagedClient.Internal
{
    internal class SocketConnections
    {
        private readonly List<ISocketConnection> _connections = new List<ISocketConnection>();
        private readonly object _lock = new object();

        public override string ToString()
        {
            lock (_lock)
            {
                return string.Format("sockets open: cnt={0}, {1}", _connections.Count, string.Join(", ", _connections.ToArray()));
            }
        }

        public ISocketConnection FindUnassignedSocket(ushort port, IpProtocol protocol)
        {
            lock (_lock)
            {
                // Port 0 on either side acts as a wildcard. A socket on port 0 matches a request
                // for port 5000, and a request for port 0 matches any unnumbered socket of that
                // protocol.
                return _connections.FirstOrDefault(c => c.Socket == 0 &&
                    (c.Port == port || c.Port == 0 || port == 0) && c.Protocol == protocol);
            }
        }

        public ISocketConnection FirstSocket(ushort socket)
        {
            lock (_lock)
            {
                return _connections.FirstOrDefault(c => c.Socket == socket);
            }
        }

        public void Add(ISocketConnection connection)
        {
            lock (_lock)
            {
                _connections.Add(connection);
            }
        }

        public void Remove(ISocketConnection connection)
        {
            lock (_lock)
            {
                _connections.Remove(connection);
            }
        }

        /// <summary>
        /// Connection lost, inform sockets
        /// </summary>
        public void ForceClose()
        {
            // work on a copy, the sockets unregister themselves while being closed
            IEnumerable<ISocketConnection> list;
            lock (_lock)
            {
                list = _connections.ToArray();
            }

            foreach (ISocketConnection s in list)
            {
                // Runs outside the lock, so sockets that call Remove while closing do not change
                // the array being walked.
                s.ForceClose();
            }
        }
    }
}
