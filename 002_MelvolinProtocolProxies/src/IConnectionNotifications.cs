using System;

namespace Melvolin.ProtocolProxies
{
    /// <summary>
    /// Interface for connection notifications
    /// </summary>
    public interface IConnectionNotifications
    {
        /// <summary>
        /// Removes a registered connection by the connection identifier.
        /// </summary>
        /// <param name="id">The identifier.</param>
        void RemoveOpenedConnection(string id);

        /// <summary>
        /// Adds an opened connection item
        /// </summary>
        /// <param name="id">Connection identifier</param>
        /// <param name="type">Connection Type as string</param>
        /// <param name="details">Addional Details</param>
        void AddOpenedConnection(string id, string type, string details);
    }
}
