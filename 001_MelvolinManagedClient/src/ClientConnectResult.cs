/*
 * Public list of outcomes for a client connection attempt. Success is zero and every other member
 * names a distinct failure cause.
 */
namespace Melvolin.ManagedClient
{
    public enum ClientConnectResult
    {
        Success = 0,
        /// <summary>
        /// Members after Success take implicit consecutive values, so ServiceNotConnected is 1 and
        /// UserSessionDenied is 29. Inserting or reordering a member shifts every later value.
        /// </summary>
        ServiceNotConnected,
        ServiceNoMoreClients,
        ServiceLicenseExpired,
        LicenseRestrictionTime,
        LicenseRestrictionCount,
        WebserverTimeout,
        WebserverProtocolError,
        WebserverConnectionError,
        AuthenticationFailed,
        UnknownServiceId,
        MisformattedServiceId,
        SessionTicketError,
        HubTimeout,
        HubProtocolError,
        HubConnectionError,
        InternalError,
        AccessGroupDisabled,
        NotAuthorizedForService,
        AuthenticationRequired,
        QcNotAllowed,
        ParameterError,
        AlreadyExists,
        DiscoveryNotAllowed,
        HubNotFound,
        HttpError,
        SsdpError,
        LockedError,
        FeatureNotSupported,
        UserSessionDenied,
    }
}
