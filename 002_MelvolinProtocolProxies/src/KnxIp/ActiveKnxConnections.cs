/*
 * Keeps the active KNX connections in a list guarded by one lock object, so adds, removes, lookups
 * and the count never interleave across threads. Lookups take a predicate. Find returns null when
 * nothing matches. MustFind throws when nothing matches. Both throw when more than one entry
 * matches, because they use Single semantics. FindFirstOrDefault tolerates duplicates and takes
 * the first match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melvolin.ManagedClient;

namespace Melvolin.ProtocolProxies.KnxIp
{
    /// <summary>
    /// Store for all currently active connections
    /// </summary>
    internal class ActiveKnxConnections
    {
        private readonly List<ActiveKnxConnection> _list = new List<ActiveKnxConnection>();
        private readonly object _lock = new object();

        private static readonly IAnyLog Log = Logging.GetLogger(typeof(ActiveKnxConnections));

        /// <summary>
        /// Count of Connections
        /// </summary>
        public int Count { get { lock (_lock) return _list.Count; } }

        public override string ToString()
        {
            return $"ActiveKnxConnections: {_list.Count}";
        }

        public void Add(ActiveKnxConnection con)
        {
            lock (_lock)
            {
                Log.InfoFormat("adding KNX connection {0}", con);
                _list.Add(con);
            }
        }

        public bool Remove(ActiveKnxConnection con)
        {
            lock (_lock)
            {
                Log.InfoFormat("removing KNX connection {0}", con);
                return _list.Remove(con);
            }
        }

        public ActiveKnxConnection Find(Func<ActiveKnxConnection, bool> func)
        {
            lock (_lock) return _list.SingleOrDefault(func);
        }

        public ActiveKnxConnection MustFind(Func<ActiveKnxConnection, bool> func)
        {
            lock (_lock) return _list.Single(func);
        }

        public ActiveKnxConnection FindFirstOrDefault(Func<ActiveKnxConnection, bool> func)
        {
            lock (_lock) return _list.FirstOrDefault(func);
        }

        public IEnumerable<ActiveKnxConnection> FindByAddedBy(KnxIpConnection knxIpConnection)
        {
            // FindAll copies the matches into a new list inside the lock, so callers can enumerate
            // the result after the lock is released; matching is by reference, not by equality.
            lock (_lock) return _list.FindAll(c => ReferenceEquals(c.AddedBy, knxIpConnection));
        }
    }
}
