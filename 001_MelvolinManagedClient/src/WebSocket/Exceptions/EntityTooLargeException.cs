/*
 * Exception thrown when incoming data, such as an HTTP header, exceeds its buffer.
 */
using System;

namespace Melvolin.ManagedClient.WebSocket.Exceptions
{
    [Serializable]
    internal class EntityTooLargeException : Exception
    {
        public EntityTooLargeException(string message) : base(message)
        {
        }
    }
}
