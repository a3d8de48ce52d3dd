namespace Melvolin.ManagedClient
{
    /// <summary>
    /// The Client Status indicates the current state of the Client, as reported by the hub.
    /// </summary>
    internal enum ClientStatus : ushort
    {
        /// <summary>
        /// These are implicit sequential values as reported by the hub. Reordering them would map
        /// hub codes to the wrong status.
        /// </summary>
        Success = 0,
        SessionTicketError,
        ServiceNotConnected,
        ServiceNoMoreClients,
        LicenseRestrictionTime,
        LicenseRestrictionCount,
        AccessGroupDisabled,
        InternalError,
        NotSupported,
    }
}
