using System;

namespace Melvolin.ManagedClient
{
    public class MelvolinHttpProxyUtils
    {
        public bool EnableCertificateValidationForRemoteSslConnection { get; set; }

        /// <summary>
        ///     The http proxy converts remote LAN http requests to remote HTTP(S) requests.
        ///     DNS names (and therefore host names) are case insensitive so you have to pay attention that
        ///     the encoding is carried out case sensitive.
        /// </summary>
        /// <param name="remoteLanUrl"></param>
        /// <param name="serviceId"></param>
        /// <param name="proxyHost">our proxy is default</param>
        /// <returns></returns>
        public Uri ConvertRemoteUriToMelvolinHttpProxyUri(Uri remoteLanUrl, ServiceId serviceId, string proxyHost = "webproxy.example")
        {
            // we proxyfy HTTPS too. Required for RTSP URLs and helpful if basic HMTL authentication shall be used
            var scheme =
                EnableCertificateValidationForRemoteSslConnection
                    ? "s" /*https needs valid certificate of remote device*/
                    : "u"; //"unsecure"

            // Host label encoding: hyphens are doubled first and dots then become single hyphens,
            // so "my-cam.lan" over plain http on port 8080 becomes
            // "my--cam-lan-h8080-<shortid>.<proxyHost>". Reversing the order would make the two
            // indistinguishable. The scheme letter is "h" for http, otherwise "s" or "u", and the
            // port is appended only when it is not the default port.
            return new Uri("https://"
                                         + remoteLanUrl.DnsSafeHost.Replace("-", "--").Replace(
                                             '.', '-')
                                         + "-"
                                         + (remoteLanUrl.Scheme == "http"
                                             ? "h"
                                             : scheme)
                                         + (remoteLanUrl.IsDefaultPort ? "" : remoteLanUrl.Port.ToString())
                                         + "-"
                                         + serviceId.ShortRawId.ToLowerInvariant()
                                         + "."
                                         + proxyHost
                                         + remoteLanUrl.PathAndQuery);
        }

        /// <summary>
        /// Same mapping as the overload above, with the access key added as a query parameter so
        /// the proxy URL carries its own authorisation.
        /// </summary>
        public Uri ConvertRemoteUriToMelvolinHttpProxyUri(Uri remoteLanUrl, ServiceId serviceId, AKey aKey, string proxyHost = "webproxy.example")
        {
            var convertRemoteUriToMelvolinHttpProxyUri = ConvertRemoteUriToMelvolinHttpProxyUri(remoteLanUrl, serviceId, proxyHost);
            var sResult = convertRemoteUriToMelvolinHttpProxyUri.ToString();
            // Starts a new query with "?" or extends an existing one with "&", so that any
            // original query parameters are kept.
            if (convertRemoteUriToMelvolinHttpProxyUri.Query.Length == 0)
            {
                sResult += "?";
            }
            else
            {
                sResult += "&";
            }

            // The key is appended without URL escaping, so the key text goes into the query
            // exactly as it is.
            sResult += "melvolinPermanentAKey=" + aKey.Key;
            return new Uri(sResult);
        }
    }
}
