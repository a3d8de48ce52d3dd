using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Melvolin.ManagedClient.Internal;

namespace Melvolin.ManagedClient
{
    /// <summary>
    /// provides access to AKeys for a user
    /// </summary>
    public class AKeyManager
    {
        private readonly WebServiceCaller _webServiceCaller;

        internal static HostnameResolverForTests.HostnameHook HostnameResolverForStaticMethods { get; set; }

        /// <summary>
        /// creates an instance of the AKey manager for a user
        /// </summary>
        /// <param name="webServiceCaller">web service caller</param>
        internal AKeyManager(WebServiceCaller webServiceCaller)
        {
            _webServiceCaller = webServiceCaller;
        }

        public override string ToString()
        {
            return string.Format("AKey Mgr for {0}/{1}", _webServiceCaller.User, _webServiceCaller.ServiceId);
        }

        /// <summary>
        /// gets the akeys owned by the user
        /// </summary>
        public async Task<List<AKey>> GetAKeysAsync()
        {
            // The reply is read as an AKey list; an empty list yields an empty result rather than
            // an error.
            var parser =
                new AKeyListParser(
                    await
                        _webServiceCaller.PerformWebServiceApiCall(new Uri("api/melvolin-client/get_akeys", UriKind.Relative)));

            return parser.AKeys;
        }

        /// <summary>
        /// create a new AKey
        /// </summary>
        /// <param name="akeyName">name of the AKey</param>
        /// <returns>new AKey</returns>
        public async Task<AKey> CreateAKeyAsync(string akeyName)
        {
            // Create replies with a list, and only its first entry is taken as the new key, so an
            // empty reply throws from First.
            var parser =
                new AKeyListParser(
                    await _webServiceCaller.PerformWebServiceApiCall(new Uri("api/melvolin-client/create_akey", UriKind.Relative),
                        new KeyValuePair<string, JToken>("keyName", new JValue(akeyName))));

            return parser.AKeys.First();
        }

        /// <summary>
        /// delete an AKey
        /// </summary>
        /// <param name="key">AKey</param>
        public async Task DeleteAKeyAsync(string key)
        {
            // The reply body is ignored; only a failing call surfaces, as an exception from the
            // caller.
            await _webServiceCaller.PerformWebServiceApiCall(new Uri("api/melvolin-client/delete_akey", UriKind.Relative),
                new KeyValuePair<string, JToken>("aKey", key));
        }

        /// <summary>
        ///     Validate the given AKey (or code) and return basic information about this AKey
        /// </summary>
        /// <param name="shortServiceId">ID of the service, must not be null</param>
        /// <param name="aKeyOrCode">The AKey (or code) to validate</param>
        /// <returns>AKey Object with information about the AKey</returns>
        internal static async Task<AKey> ValidateAKeyAsync(ServiceId shortServiceId, string aKeyOrCode)
        {
            // Both checks run before any network setup, so bad input fails without creating a web
            // service caller.
            if (shortServiceId == null)
                throw new ArgumentNullException(nameof(shortServiceId));

            // An empty key is rejected the same way as null, since it could not identify anything
            // to validate.
            if (string.IsNullOrEmpty(aKeyOrCode))
                throw new ArgumentNullException(nameof(aKeyOrCode));

            // Get PortalAPI server to use
            var setup = MelvolinClientInitParameters.GetClientParameters();

            // Call static service to validate AKey
            var webServiceCaller = new WebServiceCaller(aKeyOrCode, shortServiceId, setup.ServerRoot, setup.GetWebserverCertificate(), MelvolinClient.DefaultTimeout);
            // The static path has no instance to carry a hostname hook, so the static property
            // supplies it when one is set.
            if (HostnameResolverForStaticMethods != null)
                webServiceCaller.HostnameHook = HostnameResolverForStaticMethods;

            // The camelCase serviceId and the User and Password entries are sent as null so that
            // services which bind by either property naming see one consistent value set.
            var jsonObject = await
                webServiceCaller
                    .PerformWebServiceApiCall(new Uri("api/melvolin-client/validate_akey", UriKind.Relative),
                        new[]
                        {
                            new KeyValuePair<string, JToken>("Key", aKeyOrCode),
                            new KeyValuePair<string, JToken>("ServiceId", webServiceCaller.ServiceId.ShortId),
                            // This handles older PortalAPI services using camelCase instead of PascalCase for property names of the serialized object
                            new KeyValuePair<string, JToken>("serviceId", null),
                            new KeyValuePair<string, JToken>("User", null),
                            new KeyValuePair<string, JToken>("Password", null)
                        }
                    );

            // Extract lookedup AKey from JSON object
            var jToken = jsonObject["Key"];
            // When the service returns the resolved key as a string, it replaces the input, so a
            // code turns into the real key; otherwise the input is kept as given.
            if (jToken != null && jToken.Type == JTokenType.String) // in AKeyResponseDto we introduced a new property "Key". For new methods use aKey as key!
                aKeyOrCode = jToken.ToString();

            // Return AKey object
            return new AKey(jsonObject["DisplayName"].ToString(), aKeyOrCode);
        }
    }
}
