/*
 * Translates portal API codes and hub handshake statuses into ClientConnectResult values. Integer
 * codes are first turned into PortalClientApiResponseCode, and any number that is not a declared
 * member becomes UnexpectedError. Each switch then maps the listed members to their counterparts
 * and sends everything else to a protocol-error result.
 */
using System;

namespace Melvolin.ManagedClient.Internal
{
    internal static class MapEnums
    {
        private static IAnyLog _log;

        private static IAnyLog Log => _log ?? (_log = Logging.GetLogger(typeof(MapEnums)));


        internal static PortalClientApiResponseCode MapPortalClientApiResponseCode(int code)
        {
            // IsDefined accepts only declared members, so a number falling between or outside them
            // maps to UnexpectedError instead of becoming an unnamed enum value.
            if (Enum.IsDefined(typeof(PortalClientApiResponseCode), code))
            {
                return (PortalClientApiResponseCode)code;
            }

            return PortalClientApiResponseCode.UnexpectedError;
        }

        /// <summary>
        /// Hub hello status to connect result; NotSupported becomes FeatureNotSupported, and the
        /// other listed statuses map to results with the same name.
        /// </summary>
        internal static ClientConnectResult MapHelloResponseStatus(ClientStatus responseStatus)
        {
            switch (responseStatus)
            {
                case ClientStatus.Success:
                    return ClientConnectResult.Success;

                case ClientStatus.SessionTicketError:
                    return ClientConnectResult.SessionTicketError;

                case ClientStatus.ServiceNotConnected:
                    return ClientConnectResult.ServiceNotConnected;

                case ClientStatus.ServiceNoMoreClients:
                    return ClientConnectResult.ServiceNoMoreClients;

                case ClientStatus.LicenseRestrictionTime:
                    return ClientConnectResult.LicenseRestrictionTime;

                case ClientStatus.LicenseRestrictionCount:
                    return ClientConnectResult.LicenseRestrictionCount;

                case ClientStatus.AccessGroupDisabled:
                    return ClientConnectResult.AccessGroupDisabled;

                case ClientStatus.NotSupported:
                    return ClientConnectResult.FeatureNotSupported;

                // Any other status, including an unnamed numeric value, is treated as a hub
                // protocol error.
                default:
                    return ClientConnectResult.HubProtocolError;
            }
        }

        /// <summary>
        /// AuthenticationError becomes AuthenticationFailed; the other listed codes map to results
        /// with the same name.
        /// </summary>
        internal static ClientConnectResult MapClientConnectResult(PortalClientApiResponseCode responseCode)
        {
            switch (responseCode)
            {
                case PortalClientApiResponseCode.Success:
                    return ClientConnectResult.Success;

                case PortalClientApiResponseCode.QcNotAllowed:
                    return ClientConnectResult.QcNotAllowed;

                case PortalClientApiResponseCode.AuthenticationError:
                    return ClientConnectResult.AuthenticationFailed;

                case PortalClientApiResponseCode.UnknownServiceId:
                    return ClientConnectResult.UnknownServiceId;

                case PortalClientApiResponseCode.MisformattedServiceId:
                    return ClientConnectResult.MisformattedServiceId;

                case PortalClientApiResponseCode.ServiceNotConnected:
                    return ClientConnectResult.ServiceNotConnected;

                case PortalClientApiResponseCode.ServiceLicenseExpired:
                    return ClientConnectResult.ServiceLicenseExpired;

                case PortalClientApiResponseCode.NotAuthorizedForService:
                    return ClientConnectResult.NotAuthorizedForService;

                case PortalClientApiResponseCode.ParameterError:
                    return ClientConnectResult.ParameterError;

                case PortalClientApiResponseCode.AlreadyExists:
                    return ClientConnectResult.AlreadyExists;

                case PortalClientApiResponseCode.DiscoveryNotAllowed:
                    return ClientConnectResult.DiscoveryNotAllowed;

                case PortalClientApiResponseCode.HubNotFound:
                    return ClientConnectResult.HubNotFound;

                case PortalClientApiResponseCode.HttpError:
                    return ClientConnectResult.HttpError;

                case PortalClientApiResponseCode.SsdpError:
                    return ClientConnectResult.SsdpError;

                case PortalClientApiResponseCode.LockedError:
                    return ClientConnectResult.LockedError;

                // UnexpectedError has no case here, so an undefined number passed through
                // MapPortalClientApiResponseCode ends up as WebserverProtocolError.
                default:
                    return ClientConnectResult.WebserverProtocolError;
            }
        }
    }
}
