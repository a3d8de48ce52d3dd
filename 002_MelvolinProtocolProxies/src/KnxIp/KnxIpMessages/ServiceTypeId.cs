namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// Service Type Identifiers from TechCode 03_08_02, index 5, appendix A</summary>
    internal enum ServiceTypeId : ushort
    {
        /// <summary>
        /// The none
        /// </summary>
        None = 0x00,

        #region Core services.

        /// <summary>
        /// SEARCH.REQUEST
        /// </summary>
        SearchRequest = 0x0201,
        
/// <summary>
/// SEARCH.RESPONSE ("Here I am!")
/// </summary>
SearchResponse = 0x0202,
        
/// <summary>
/// DESCRIPTION.REQUEST
/// </summary>
DescriptionRequest = 0x0203,
        
/// <summary>
/// DESCRIPTION.RESPONSE
/// </summary>
DescriptionResponse = 0x0204,
        
/// <summary>
/// CONNECT.REQUEST
/// </summary>
ConnectRequest = 0x0205,
        
/// <summary>
/// CONNECT.RESPONSE
/// </summary>
ConnectResponse = 0x0206,
        
        /// <summary>
        /// The connection state request
        /// </summary>
        ConnectionStateRequest = 0x0207,
        
/// <summary>
/// The connection state response
/// </summary>
ConnectionStateResponse = 0x0208,
        
/// <summary>
/// DISCONNECT.REQUEST
/// </summary>
DisconnectRequest = 0x0209,
        
/// <summary>
/// DISCONNECT.RESPONSE
/// </summary>
DisconnectResponse = 0x020A,

        /// <summary>
        /// SEARCH.REQUEST.EXTENDED
        /// </summary>
        SearchRequestExtended = 0x020B,
        
/// <summary>
/// SEARCH.RESPONSE.EXTENDED ("Here I am!")
/// </summary>
SearchResponseExtended = 0x020C,

        #endregion
        #region System devices configuration services.

        /// <summary>
/// DEVICE.CONFIGURATION.REQUEST
/// </summary>
DeviceConfigRequest = 0x0310,
        
        /// <summary>
        /// DEVICE.CONFIGURATION.ACK
        /// </summary>
        DeviceConfigAck = 0x0311,

        #endregion
        #region Tunnelling services.

        /// <summary>
        /// TUNNELLING.REQUEST
        /// </summary>
        TunnelingRequest = 0x0420,
        
/// <summary>
/// TUNNELLING.ACK ("Confirmed!")
/// </summary>
TunnelingAck = 0x0421,
        
/// <summary>
/// TUNNELLING.FEATURE.GET
/// </summary>
TunnelingFeatureGet = 0x0422,
        
/// <summary>
/// The tunneling feature response
/// </summary>
TunnelingFeatureResponse = 0x0423,
        
/// <summary>
/// TUNNELLING.FEATURE.SET
/// </summary>
TunnelingFeatureSet = 0x0424,
        
        /// <summary>
        /// The tunneling feature information
        /// </summary>
        TunnelingFeatureInfo = 0x0425,

        #endregion

        /// <summary>
        /// ROUTING.INDICATION ("Information!")
        /// </summary>
        RoutingIndication = 0x0530,
        
        /// <summary>
        /// The reliable routing indication
        /// </summary>
        ReliableRoutingIndication = 0x0538,

        #region KNX secure

        /// <summary>
        /// KNX Secure Wrapper
        /// </summary>
        SecureWrapper = 0x0950,

        /// <summary>
        /// Secure session request
        /// </summary>
        SessionRequest = 0x0951,

        /// <summary>
        /// Secure session response
        /// </summary>
        SessionResponse = 0x0952,

        /// <summary>
        /// Secure session authenticate request
        /// </summary>
        SessionAuthenticate = 0x0953,

        /// <summary>
        /// Secure session status response
        /// </summary>
        SessionStatus = 0x0954,

        /// <summary>
        /// Secure timer notify
        /// </summary>
        TimerNotify = 0x0955
        #endregion
    }
}
