/*
 * Capability identifiers stored in a byte, each numbered explicitly from 0 to 6.
 */
namespace Melvolin.ManagedClient
{
    // corresponds to melvolin::Capability
    /*deprecated enum*/
    public enum ServiceCapability : byte
    {
        KnxIpLocalAck = 0,
        /// <summary>
        /// Because every value is explicit, Unused1 and Unused2 hold 1 and 3, and removing them
        /// would not renumber the other members.
        /// </summary>
        Unused1 = 1,                   // HelpDesk
        UnconfirmedTcpSend = 2,        // melvolin::Capability::tcpUnconfirmedSend
        Unused2 = 3,                   // Deprecated
        VpnServer = 4,                 // melvolin::Capability::VpnServer
        AccessWhitelistSupport = 5,    // melvolin::Capability::AccessWhitelistSupport
        UserWhitelistSupport = 6,      // melvolin::Capability::UserWhitelistSupport
    }
}
