namespace Melvolin.ProtocolProxies.KnxIp
{
    /// <summary>
    /// KNX/IP Stack Proxy Management interface 
    /// </summary>
    internal interface IProxyManagement
    {
        /// <summary>
        /// Gets whether the proxy is active for the specified device.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <returns>
        ///   <c>true</c> if the proxy is active for the specified device; otherwise, <c>false</c>.
        /// </returns>
        bool GetProxyState(KnxIpDevice device);

        /// <summary>
        /// Sets the proxy state for the specified device.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="publish">if set to <c>true</c> publish.</param>
        void SetProxyState(KnxIpDevice device, bool publish);
    }
}
