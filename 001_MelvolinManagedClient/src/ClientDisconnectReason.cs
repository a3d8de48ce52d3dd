/*
 * Codes for why a connection ended, stored as a ushort and grouped by block: service causes from
 * 0, client causes from 256, license and access causes from 512, and Unknown at 65535.
 */
namespace Melvolin.ManagedClient
{
    public enum ClientDisconnectReason : ushort
    {
        ServiceNormalClose = 0,
        ServiceKeepaliveTimeout = 1,
        ServiceTcpFailure = 2,
        ServiceProtocolError = 3,
        HubRestart = 4,

        ClientNormalClose = 256,
        ClientKeepaliveTimeout = 257,
        ClientTcpFailure = 258,
        ClientProtocolError = 259,
        ClientHelloTimeout = 260,
        ClientQueueOverflow = 261,

        LicenseRestrictionTime = 512,
        AccessGroupDisabled = 513,
        AccessRightsUpdated = 514,

        Unknown = 0xffff,
    }
}
