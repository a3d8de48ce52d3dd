/*
 * Exception types the client raises. The abstract base has only an internal constructor, so only
 * this assembly creates them, and callers catch all of them as MelvolinClientException, including
 * the internal QueueOverflowException.
 */
using System;

namespace Melvolin.ManagedClient
{
    public abstract class MelvolinClientException : Exception
    {
        internal MelvolinClientException(string message)
            : base(message)
        {
        }
    }

    public sealed class IpCommunicationException : MelvolinClientException
    {
        internal IpCommunicationException(string message)
            : base(message)
        {
        }
    }

    public sealed class DnsException : MelvolinClientException
    {
        internal DnsException(string message)
            : base(message)
        {
        }
    }

    internal sealed class QueueOverflowException : MelvolinClientException
    {
        public QueueOverflowException(string message)
            : base(message)
        {
        }
    }
}
