using System;
using System.Threading.Tasks;
using Melvolin.ManagedClient.Internal;

namespace Melvolin.ManagedClient
{
    public class MelvolinServiceManagementClient : IDisposable
    {
        private readonly string _user;
        private readonly WebServiceCaller _webServiceCaller;

        /// <summary>
        /// The logger is keyed to MelvolinManagementClient, so this class's log lines appear under
        /// that name.
        /// </summary>
        private readonly IAnyLog _log =
            Logging.GetLogger(typeof(MelvolinManagementClient));

        /// <summary>
        /// Only the initial value reaches the web service caller in the constructor; setting
        /// Timeout later does not change the caller.
        /// </summary>
        public TimeSpan Timeout { get; set; } = MelvolinClient.DefaultTimeout;

        /// <summary>
        ///     client entity to access services of a account through Web Service API like login/logout or query services info
        /// </summary>
        /// <param name="user">user name (email address)</param>
        /// <param name="password">password corresponding to email address</param>
        /// <param name="serviceId">the service id</param>
        /// <exception cref="ArgumentNullException"></exception>
        public MelvolinServiceManagementClient(string user, string password, ServiceId serviceId)
        {
            if (string.IsNullOrEmpty(user))
            {
                throw new ArgumentNullException("user");
            }

            if (string.IsNullOrEmpty(password))
            {
                throw new ArgumentNullException("password");
            }

            if (serviceId == null)
            {
                throw new ArgumentNullException("serviceId");
            }
            // Arguments are checked before anything is stored, so a failed construction never
            // builds a web service caller.
            this._user = user;
            var clientInitParameters = MelvolinClientInitParameters.GetClientParameters();
            _webServiceCaller = new WebServiceCaller(_user, password, clientInitParameters.ServerRoot,clientInitParameters.GetWebserverCertificate(), Timeout, serviceId);
            // Key management shares this client's authenticated caller and becomes unusable once
            // the client is disposed.
            AKeyManager = new AKeyManager(_webServiceCaller);
        }

        public AKeyManager AKeyManager { get; }

        /// <summary>
        /// Static shortcut that needs no login; it forwards to AKeyManager.ValidateAKeyAsync.
        /// </summary>
        public async static Task<AKey> ValidateAKeyAsync(ServiceId shortServiceId, string aKeyOrCode)
{
            return await AKeyManager.ValidateAKeyAsync(shortServiceId, aKeyOrCode);
        }

        public void Dispose()
        {
            _log.InfoFormat("disposing {0}", this);
            _webServiceCaller.Dispose();
        }

        /// <summary>
        ///     diagnostic description as {user}/{serviceId}
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The id part uses ServiceId.ToString, the "XX-XXXXXXXX" form built from the first ten
            // characters.
            return string.Format("SvcMgmtClient for {0}/{1}", _user, _webServiceCaller.ServiceId);
        }
    }
}
