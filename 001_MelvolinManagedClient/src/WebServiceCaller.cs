/*
 * Posts JSON requests to a web API and checks the JSON replies. Each constructor picks a
 * credential mode, either user and password or AKey with a service id, which
 * GenerateBasicRequestBody turns into the request body together with any extra key/value pairs.
 * The HttpClient is built lazily and thrown away after any failure, so the next call builds a new
 * one with the current Timeout. A reply counts as success only with HTTP success status and an
 * integer ResponseCode of 0; every other outcome becomes a ClientConnectException. Server
 * certificates pass if any chain element's public key matches the configured certificate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Melvolin.ManagedClient.Internal;
using Melvolin.ManagedClient.MelvolinMessages;

namespace Melvolin.ManagedClient
{
    internal class WebServiceCaller : IDisposable
    {
        private readonly string _aKey;
        private readonly string _password;
        private readonly X509Certificate _webServerCert;
        private Uri _serverRoot;
        private HttpClient _webServerClient;
        private HttpClientHandler _webServiceClientHandler;

        /// <summary>
        /// Password mode: _aKey is null, so the request body takes the User branch when user is not
        /// empty.
        /// </summary>
        public WebServiceCaller(string user, string password, Uri serverRoot, X509Certificate serverCert, TimeSpan timeout, ServiceId serviceId = null)
        {
            User = user;
            _password = password;
            _aKey = null;
            _serverRoot = serverRoot;
            _webServerCert = serverCert;
            Timeout = timeout;
            ServiceId = serviceId;
        }

        /// <summary>
        /// Passed to ApplyHostnameHook for every target URI.
        /// </summary>
        public HostnameResolverForTests.HostnameHook HostnameHook { get; set; }

        /// <summary>
        /// AKey mode; ServiceId must be set because the body reads ServiceId.ShortRawId in this
        /// branch.
        /// </summary>
        public WebServiceCaller(string aKey, ServiceId serviceId, Uri serverRoot, X509Certificate serverCert, TimeSpan timeout)
        {
            User = null;
            _password = null;
            _aKey = aKey;
            _serverRoot = serverRoot;
            _webServerCert = serverCert;
            Timeout = timeout;
            ServiceId = serviceId;
        }

        public ServiceId ServiceId { get; }
        private readonly IAnyLog _log = Logging.GetLogger(typeof(WebServiceCaller));
        public string User { get; }

        /// <summary>
        /// Only read when the HttpClient is created, so a change applies once the client is rebuilt
        /// after a failure.
        /// </summary>
        public TimeSpan Timeout { get; set; }

        /// <summary>
        /// Also disposes the certificate handed to the constructor.
        /// </summary>
        public void Dispose()
        {
            DisposeWebServerClient();
            _webServerCert?.Dispose();
        }

        private void DisposeWebServerClient()
        {
            _webServerClient?.Dispose();
            _webServiceClientHandler?.Dispose();

            // Nulling the fields makes EnsureWebServerClientCreated build a fresh handler and
            // client on the next call.
            _webServerClient = null;
            _webServiceClientHandler = null;
        }

        private void EnsureWebServerClientCreated()
        {
            if (_webServerClient != null)
            {
                return;
            }

            _webServiceClientHandler = new HttpClientHandler();
            _webServiceClientHandler.ServerCertificateCustomValidationCallback += ServerCertificateCustomValidationCallback;

            _webServerClient = new HttpClient(_webServiceClientHandler) {Timeout = Timeout};
        }

        /// <summary>
        /// multi-language description
        /// </summary>
        public override string ToString()
        {
            return string.Format("websvc caller for {0}", _serverRoot);
        }

        /// <summary>
        /// Performs a web service api call
        /// </summary>
        /// <param name="uri">uri to call us relative to server root</param>
        /// <param name="additionalKeyValuePair">an additional key value pair to add to the JSON request before sending</param>
        /// <returns>returns the deserialized server answer</returns>
        public async Task<JObject> PerformWebServiceApiCall(Uri uri, KeyValuePair<string, JToken>? additionalKeyValuePair = null)
        {
            // A single optional pair becomes a one-element array; no pair is passed on as null.
            return await PerformWebServiceApiCall(uri, additionalKeyValuePair.HasValue ? new[]{additionalKeyValuePair.Value} : null);
        }

        /// <summary>
        /// Performs a web service api call
        /// </summary>
        /// <param name="uri">uri to call us relative to server root</param>
        /// <param name="additionalKeyValuePairs">collection of additional kindly values to be added to the basic request</param>
        /// <returns>returns the deserialized server answer</returns>
        internal async Task<JObject> PerformWebServiceApiCall(Uri uri, IEnumerable<KeyValuePair<string, JToken>> additionalKeyValuePairs)
        {
            EnsureWebServerClientCreated();
            JObject responseJson;
            try
            {
                using (var content = GenerateBasicRequestBody(additionalKeyValuePairs))
                {
                    var targetUri = HostnameResolverForTests.ApplyHostnameHook(HostnameHook,
                        uri.IsAbsoluteUri ? uri : new Uri(_serverRoot?.ToString() + uri));

                    _log.DebugFormat("calling {0} on {1}", targetUri, this);
                    var watch = Stopwatch.StartNew();
                    using (var result = await _webServerClient.PostAsync(targetUri, content))
                    {
                        watch.Stop();
                        _log.DebugFormat("call to {0} on {1} took {2}", targetUri, this, watch.Elapsed);

                        // Any non-success HTTP status is reported as WebserverConnectionError with
                        // the response text.
                        if (result.IsSuccessStatusCode == false)
                        {
                            throw new ClientConnectException(
                                ClientConnectResult.WebserverConnectionError, result.ToString());
                        }

                        responseJson = JObject.Parse(await result.Content.ReadAsStringAsync());
                    }
                }
            }
            catch (TaskCanceledException tx)
            {
                // HttpClient reports its timeout as a TaskCanceledException, which is mapped to
                // WebserverTimeout.
                DisposeWebServerClient();
                throw new ClientConnectException(ClientConnectResult.WebserverTimeout, tx.ToString());
            }
            catch
            {
                // Also catches the exception thrown above for a bad status and JSON parse
                // failures, so every failure inside the try resets the client before rethrowing.
                DisposeWebServerClient();
                throw;
            }

            if (_log.IsDebugEnabled)
            {
                _log.DebugFormat("JSON result: {0}", responseJson.ClearPrivateData());
            }

            // A missing or non-integer ResponseCode is treated as a protocol error.
            if (responseJson.Property("ResponseCode") == null ||
                responseJson.Property("ResponseCode").Value.Type != JTokenType.Integer)
            {
                throw new ClientConnectException(
                    ClientConnectResult.WebserverProtocolError, null);
            }

            var responseCode = responseJson["ResponseCode"].Value<int>();
            if (responseCode != 0)
            {
                // A nonzero code goes through two mappings: first to the portal response code
                // enum, then to a ClientConnectResult.
                throw new ClientConnectException(
                    MapEnums.MapClientConnectResult(
                        MapEnums.MapPortalClientApiResponseCode(responseCode)), null);
            }

            return responseJson;
        }

        /// <summary>
        /// generates the basic web request body for authentication
        /// </summary>
        /// <param name="additionalKeyValuePairs">optional additional key/value pairs to add</param>
        /// <returns>the passthru of the web request</returns>
        private HttpContent GenerateBasicRequestBody(IEnumerable<KeyValuePair<string, JToken>> additionalKeyValuePairs = null)
        {
            // Priority: a non-empty User sends User, Password and the short service id if set;
            // otherwise a non-empty AKey sends AKey and shortServiceId; otherwise the full
            // ServiceId.Id is sent, which needs ServiceId to be set.
            var requestBody = new JObject();
            if (!string.IsNullOrEmpty(User))
            {
                requestBody["User"] = User;
                requestBody["Password"] = _password;
                if (ServiceId != null)
                {
                    requestBody["serviceId"] = ServiceId.ShortRawId;
                }
            }
            else if (!string.IsNullOrEmpty(_aKey))
            {
                requestBody["AKey"] = _aKey;
                requestBody["shortServiceId"] = ServiceId.ShortRawId;
            }
            else  // if ServiceId set we need to send the full serviceId!!
            {
                requestBody["serviceId"] = ServiceId.Id;
            }
            // Extra pairs are applied after this, so they can overwrite or remove any field,
            // ApiVersion included.
            requestBody["ApiVersion"] = 0;
            if (additionalKeyValuePairs != null)
            {
                foreach (var additionalKeyValuePair in additionalKeyValuePairs)
                {
                    // A null value removes the key: the pair ("ApiVersion", null) drops ApiVersion
                    // from the body.
                    if (additionalKeyValuePair.Value != null)
                    {
                        requestBody[additionalKeyValuePair.Key] = additionalKeyValuePair.Value;
                    }
                    else
                    {
                        requestBody.Remove(additionalKeyValuePair.Key);
                    }
                }
            }

            string requestBodyJson = requestBody.ToString();
            _log.DebugFormat("request body: {0}", requestBody.ClearPrivateData());
            return new StringContent(requestBodyJson, Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// Each chain key is turned into uppercase hex without dashes, the same form
        /// GetPublicKeyString returns, so a plain string comparison finds a match; with no match
        /// the result falls back to whether the platform found no policy errors.
        /// </summary>
        private bool ServerCertificateCustomValidationCallback(HttpRequestMessage httpMessage, X509Certificate2 serverCert, X509Chain serverChain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // check the public key against the expected
            var e = serverChain.ChainElements.GetEnumerator();
            while (e.MoveNext())
            {
                var pk = BitConverter.ToString(e.Current.Certificate.PublicKey.EncodedKeyValue.RawData).Replace("-", string.Empty);
                if (pk == _webServerCert.GetPublicKeyString())
                    return true;
            }

            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        public void UseCustomPortalApiEndpoint(Uri uri)
        {
            // Later calls build their URI from the new root; the existing HttpClient is kept.
            _serverRoot = uri;
        }
    }
}
