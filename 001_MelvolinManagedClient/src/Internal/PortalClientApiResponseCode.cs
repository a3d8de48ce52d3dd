/*
 * Response codes, with Success as zero and failures numbered after it.
 */
namespace Melvolin.ManagedClient.Internal
{
    internal enum PortalClientApiResponseCode
    {
        Success = 0,
        AuthenticationError,
        UnknownServiceId,
        MisformattedServiceId,
        ServiceNotConnected,
        ServiceLicenseExpired,
        NotAuthorizedForService,
        /// <summary>
        /// MessageNotFound is pinned to 9, so 7 and 8 go unused and the members after it continue
        /// from 10 to LockedError at 18.
        /// </summary>
        MessageNotFound = 9,
        QcNotAllowed,
        UnexpectedError,
        AlreadyExists,
        ParameterError,
        DiscoveryNotAllowed,
        HubNotFound,
        HttpError,
        SsdpError,
        LockedError,
    }
}
