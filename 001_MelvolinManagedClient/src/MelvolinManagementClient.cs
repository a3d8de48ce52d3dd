using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Melvolin.ManagedClient.Internal;

namespace Melvolin.ManagedClient
{
    /// <summary>
    ///     client entity to access services of a account through Web Service API like login/logout or query services info
    /// </summary>
    public class MelvolinManagementClient : IDisposable
    {
        private readonly IAnyLog _log = Logging.GetLogger(typeof(MelvolinManagementClient));
        private readonly string _user;
        private readonly WebServiceCaller _webService;

        /// <param name="user">user name (email address)</param>
        /// <param name="password">password corresponding to email address</param>
        /// <exception cref="ArgumentNullException"></exception>
        public MelvolinManagementClient(string user, string password)
        {
            // Empty strings are rejected as well as null, and both raise ArgumentNullException.
            if (string.IsNullOrEmpty(user))
            {
                throw new ArgumentNullException("user");
            }

            if (string.IsNullOrEmpty(password))
            {
                throw new ArgumentNullException("password");
            }

            _user = user;
            // Server root and certificate come from the shared client parameters, so every
            // management client talks to the same service.
            var clientInitParameters = MelvolinClientInitParameters.GetClientParameters();
            _webService = new WebServiceCaller(_user, password, clientInitParameters.ServerRoot,
                clientInitParameters.GetWebserverCertificate(), MelvolinClient.DefaultTimeout);
        }

        /// <summary>
        ///     user name to be used for login, can be used e.g. by derived handles
        /// </summary>
        public string User { get { return _user; } }

        /// <summary>
        ///     time to wait for answer from server after call
        /// </summary>
        public TimeSpan Timeout { get { return _webService.Timeout; } set { _webService.Timeout = value; } }

        /// <summary>
        /// Disposing releases the web service caller; the client must not be used afterwards.
        /// </summary>
        public void Dispose()
        {
            _log.InfoFormat("disposing {0}", this);
            _webService.Dispose();
        }

        /// <summary>
        ///     diagnostic description
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return "MelvolinManagementClient for " + _user;
        }

        /// <summary>
        /// Each call performs a fresh web service request; nothing is cached between calls.
        /// </summary>
        public async Task<List<ServiceInfo>> GetServicesAsync()
        {
            var response = await _webService.PerformWebServiceApiCall(new Uri("api/melvolin-client/get_user_services", UriKind.Relative)).ConfigureAwait(false);
            var parsedResponse = new ServiceListParser(response);
            return parsedResponse.Services;
        }

        /// <summary>
        /// Static and independent of any login: the device access key together with the service id
        /// authorises the request, and a temporary caller is built just for this query.
        /// </summary>
        public static async Task<ServiceInfo> GetServiceInfoAsync(ServiceId id, string aKey)
        {
            var clientInitParameters = MelvolinClientInitParameters.GetClientParameters();
            using (var webServiceCaller = new WebServiceCaller(aKey, id, clientInitParameters.ServerRoot,
                clientInitParameters.GetWebserverCertificate(), MelvolinClient.DefaultTimeout))
            {
                var response =
                    await webServiceCaller.PerformWebServiceApiCall(new Uri("api/melvolin-client/get_device_infos", UriKind.Relative)).ConfigureAwait(false);
                // The "DeviceInfos" entry is handed on unchecked; if it is absent, the ServiceInfo
                // constructor receives null.
                var infoJson = response["DeviceInfos"];

                return new ServiceInfo(infoJson);
            }
        }
    }
}
