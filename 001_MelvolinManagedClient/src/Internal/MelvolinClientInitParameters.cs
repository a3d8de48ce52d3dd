/*
 * Builds the connection settings the client starts from. An embedded XML configuration holds the
 * connect API address and two CA certificates as PEM text, and the static constructor may swap in
 * a portal host read from a server.config file beside the assembly. GetClientParameters puts that
 * host into the embedded text, loads it as XML and hands it to Parse. Parse reads the URI, the
 * certificate base directory, each certificate as a file name or inline text, and an optional
 * inactivity timeout. The constructor splits the URI into an authority root and a relative API
 * path, and the AKey path and webserver certificate are derived from the stored fields on demand.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace Melvolin.ManagedClient.Internal
{
    /// <summary>
    ///     Creates parameters for creating an MELVOLIN Connection
    /// </summary>
    internal struct MelvolinClientInitParameters
    {
        /// <summary>
        ///     Contains the default content of the client configuration
        /// </summary>
        internal static readonly string MelvolinClientConf = @"<Configuration>
<ServerConnection Uri=""https://api.device-portal.example/api/melvolin-client/get_connection_info"">
    <Certificates>
    <CaCertificateWebserver>
      -----BEGIN CERTIFICATE-----
      MIIGbzCCBFegAwIBAgIJAPCAj3vg4DgDMA0GCSqGSIb3DQEBCwUAMIHMMQswCQYD
      VQQGEwJERTEWMBQGA1UECAwNTmllZGVyc2FjaHNlbjESMBAGA1UEBwwJT2xkZW5i
      dXJnMR0wGwYDVQQKDBRTZWN1cmUgRGV2aWNlIEFjY2VzczElMCMGA1UECwwcU2Vj
      dXJlIERldmljZSBBY2Nlc3MgUm9vdCBDQTEfMB0GA1UEAwwWc2VjdXJlZGV2aWNl
      YWNjZXNzLm5ldDEqMCgGCSqGSIb3DQEJARYbaW5mb0BzZWN1cmVkZXZpY2VhY2Nl
      c3MubmV0MCAXDTE0MDUxNTEzMDg1OFoYDzIwNTQwNTA1MTMwODU4WjCBzDELMAkG
      A1UEBhMCREUxFjAUBgNVBAgMDU5pZWRlcnNhY2hzZW4xEjAQBgNVBAcMCU9sZGVu
      YnVyZzEdMBsGA1UECgwUU2VjdXJlIERldmljZSBBY2Nlc3MxJTAjBgNVBAsMHFNl
      Y3VyZSBEZXZpY2UgQWNjZXNzIFJvb3QgQ0ExHzAdBgNVBAMMFnNlY3VyZWRldmlj
      ZWFjY2Vzcy5uZXQxKjAoBgkqhkiG9w0BCQEWG2luZm9Ac2VjdXJlZGV2aWNlYWNj
      ZXNzLm5ldDCCAiIwDQYJKoZIhvcNAQEBBQADggIPADCCAgoCggIBAKEjlX0TKumY
      f3nfclaKNZlesApAgKKji1fozDQzUkqnanQ2nM0rA4l0mEtNhR8YrJ/FyZ9lHRZc
      zSWahcZqJCOWw+kjhbN5sIW+PeDakzF0N2fku9EFxxkEg5CsUkK2SGqONt+KIymA
      prJGr/qVPiy65IIvvn/aNL1nF91k/KYYg9knkym2e+JtbOVKO4m6qAb3TJllKy7/
      ZLHhoPqokScXXS2DWn2WHi3Yr+UUqrar77RYHJkbQx/ZJSyCSwjZ0SptvQgpnj99
      cMG0QLyJPVjRvgAi21vv1tSv26erHqxO/6CLSeiLmwoWog31MsVVefEZL25BlBMb
      y8HZd6IwILFNcyKxbEXpuu/rUxj3BHckMB40yTPmLkGLmXUBSJby6TTIAX6C8RIH
      PK4WikSK5lX9Dixg0CWBgt43M2LzzRQZbBCxqioeHfRwfRHrkpjuq0EI1ieYcIXh
      t3RNFUQNor4qatoel3A2LMASyZpKAx5hZ6nOxakszp/94rZARwyf2+ZzvddzWSP/
      BC72j2Nl57eHBZUXDojusFh/YvXNejBlsBEW2driyNt135olvXuyP+kdIX+ITKOR
      kqqWrQApgQBJY1/zmLUImIdtnH2BaTrOrPxNBrSltpblG9LcC+/Rcm83FT62tnwx
      sA/Nm/ia/SQWtUcDdMQBMFGckd6acZVPAgMBAAGjUDBOMB0GA1UdDgQWBBTn879p
      DiVojpRVm+mwlWmYEXwlQTAfBgNVHSMEGDAWgBTn879pDiVojpRVm+mwlWmYEXwl
      QTAMBgNVHRMEBTADAQH/MA0GCSqGSIb3DQEBCwUAA4ICAQA0KNM2j2ln+1NcrvR3
      YEFdBa3PqT+r0x16w3WnGcscWg7oUT2y9Lh7VsPNvMYB5svD3d2czGC+9ERbg+Vm
      fkV6plce58y36X01LPHHQvU5nn7NWzxlrWVXpIOJk9jEorrA129fkwcOUSC9onB1
      AkldkdVBudpqxu2VnZzztqHyn1Dggdl3UH/iT8zJ+VYgWin7vwdj0dnQuEpu21m0
      L8egBCmOT3VJk9SPkZ0fnE2EY7m6M3aTQMltZEQdMST+GdC0VoKIKM9CP6ekGXum
      3AuQMhGAvpZlupaqIwSx7v04f3MB4euu6RSuB4A0gY9OwHtwaIUSmZDvwEN4cBhY
      evMO4Xfi3em5h02IxluWlFnBqBfU2e6ZJKziNeDaSAul1kKDxtsej7Ukk2fQeaAR
      cU8f2fL+BS8KJhYcsjvMj1sfdSbFC18hLybYuNtwHJCsBU0s5I8AS2uE+P89FJIx
      G4PSp4txmfs1UPyX7aLR4YrBZms9it6HDtoRQXzJAqZQprIbXtkTOD3W4EzffmFx
      HbPVEHzlNGKRs8j/gxcGH9EC/MV5adKq3lRIzx6fNNswpYeBrmgocrKZWH8b9nsx
      E55cLhnDSRjBHiBiFSTauSwhsL6OeszUchAjhqZTxQqMDAruu2+VQ7X6rKc7Aewb
      IxU+ChHOQXb0veZbVzHQTtO3jA==
      -----END CERTIFICATE-----
    </CaCertificateWebserver>
    <CaCertificateHub>
      -----BEGIN CERTIFICATE-----
      MIIGbzCCBFegAwIBAgIJAPCAj3vg4DgDMA0GCSqGSIb3DQEBCwUAMIHMMQswCQYD
      VQQGEwJERTEWMBQGA1UECAwNTmllZGVyc2FjaHNlbjESMBAGA1UEBwwJT2xkZW5i
      dXJnMR0wGwYDVQQKDBRTZWN1cmUgRGV2aWNlIEFjY2VzczElMCMGA1UECwwcU2Vj
      dXJlIERldmljZSBBY2Nlc3MgUm9vdCBDQTEfMB0GA1UEAwwWc2VjdXJlZGV2aWNl
      YWNjZXNzLm5ldDEqMCgGCSqGSIb3DQEJARYbaW5mb0BzZWN1cmVkZXZpY2VhY2Nl
      c3MubmV0MCAXDTE0MDUxNTEzMDg1OFoYDzIwNTQwNTA1MTMwODU4WjCBzDELMAkG
      A1UEBhMCREUxFjAUBgNVBAgMDU5pZWRlcnNhY2hzZW4xEjAQBgNVBAcMCU9sZGVu
      YnVyZzEdMBsGA1UECgwUU2VjdXJlIERldmljZSBBY2Nlc3MxJTAjBgNVBAsMHFNl
      Y3VyZSBEZXZpY2UgQWNjZXNzIFJvb3QgQ0ExHzAdBgNVBAMMFnNlY3VyZWRldmlj
      ZWFjY2Vzcy5uZXQxKjAoBgkqhkiG9w0BCQEWG2luZm9Ac2VjdXJlZGV2aWNlYWNj
      ZXNzLm5ldDCCAiIwDQYJKoZIhvcNAQEBBQADggIPADCCAgoCggIBAKEjlX0TKumY
      f3nfclaKNZlesApAgKKji1fozDQzUkqnanQ2nM0rA4l0mEtNhR8YrJ/FyZ9lHRZc
      zSWahcZqJCOWw+kjhbN5sIW+PeDakzF0N2fku9EFxxkEg5CsUkK2SGqONt+KIymA
      prJGr/qVPiy65IIvvn/aNL1nF91k/KYYg9knkym2e+JtbOVKO4m6qAb3TJllKy7/
      ZLHhoPqokScXXS2DWn2WHi3Yr+UUqrar77RYHJkbQx/ZJSyCSwjZ0SptvQgpnj99
      cMG0QLyJPVjRvgAi21vv1tSv26erHqxO/6CLSeiLmwoWog31MsVVefEZL25BlBMb
      y8HZd6IwILFNcyKxbEXpuu/rUxj3BHckMB40yTPmLkGLmXUBSJby6TTIAX6C8RIH
      PK4WikSK5lX9Dixg0CWBgt43M2LzzRQZbBCxqioeHfRwfRHrkpjuq0EI1ieYcIXh
      t3RNFUQNor4qatoel3A2LMASyZpKAx5hZ6nOxakszp/94rZARwyf2+ZzvddzWSP/
      BC72j2Nl57eHBZUXDojusFh/YvXNejBlsBEW2driyNt135olvXuyP+kdIX+ITKOR
      kqqWrQApgQBJY1/zmLUImIdtnH2BaTrOrPxNBrSltpblG9LcC+/Rcm83FT62tnwx
      sA/Nm/ia/SQWtUcDdMQBMFGckd6acZVPAgMBAAGjUDBOMB0GA1UdDgQWBBTn879p
      DiVojpRVm+mwlWmYEXwlQTAfBgNVHSMEGDAWgBTn879pDiVojpRVm+mwlWmYEXwl
      QTAMBgNVHRMEBTADAQH/MA0GCSqGSIb3DQEBCwUAA4ICAQA0KNM2j2ln+1NcrvR3
      YEFdBa3PqT+r0x16w3WnGcscWg7oUT2y9Lh7VsPNvMYB5svD3d2czGC+9ERbg+Vm
      fkV6plce58y36X01LPHHQvU5nn7NWzxlrWVXpIOJk9jEorrA129fkwcOUSC9onB1
      AkldkdVBudpqxu2VnZzztqHyn1Dggdl3UH/iT8zJ+VYgWin7vwdj0dnQuEpu21m0
      L8egBCmOT3VJk9SPkZ0fnE2EY7m6M3aTQMltZEQdMST+GdC0VoKIKM9CP6ekGXum
      3AuQMhGAvpZlupaqIwSx7v04f3MB4euu6RSuB4A0gY9OwHtwaIUSmZDvwEN4cBhY
      evMO4Xfi3em5h02IxluWlFnBqBfU2e6ZJKziNeDaSAul1kKDxtsej7Ukk2fQeaAR
      cU8f2fL+BS8KJhYcsjvMj1sfdSbFC18hLybYuNtwHJCsBU0s5I8AS2uE+P89FJIx
      G4PSp4txmfs1UPyX7aLR4YrBZms9it6HDtoRQXzJAqZQprIbXtkTOD3W4EzffmFx
      HbPVEHzlNGKRs8j/gxcGH9EC/MV5adKq3lRIzx6fNNswpYeBrmgocrKZWH8b9nsx
      E55cLhnDSRjBHiBiFSTauSwhsL6OeszUchAjhqZTxQqMDAruu2+VQ7X6rKc7Aewb
      IxU+ChHOQXb0veZbVzHQTtO3jA==
      -----END CERTIFICATE-----
    </CaCertificateHub>
    </Certificates>
  </ServerConnection>
</Configuration>
";

        /// <summary>
        /// This value is kept apart from PortalRootServer so GetClientParameters can tell whether
        /// an override is active and can find the text to replace in MelvolinClientConf. It must
        /// match the host written in the embedded URI, or the replacement changes nothing.
        /// </summary>
        private static readonly string DefaultPortalRootServer = "api.device-portal.example";
        /// <summary>
        /// Static and writable, so it is shared by every caller. Each GetClientParameters call
        /// reads it anew, so a change made after the static constructor affects only later calls.
        /// </summary>
        internal static string PortalRootServer = DefaultPortalRootServer;

        /// <summary>
        /// Holds only the scheme, host and port of the connect API URI, with no path. Unlike the
        /// other fields, it is not readonly.
        /// </summary>
        public Uri ServerRoot;
        /// <summary>
        /// Relative to ServerRoot: for a connect URI whose path is /a/b, this holds a/b, and
        /// ConnectApiAKeyUri rewrites its text.
        /// </summary>
        public readonly Uri ConnectApiUri;
        public readonly string CertificateBaseDirectory;
        /// <summary>
        /// Empty when the hub certificate came inline from the configuration; when it is set,
        /// CaCertificateHub is empty. CaCertificateFileWebserver and CaCertificateWebserver follow
        /// the same rule.
        /// </summary>
        public readonly string CaCertificateFileHub;
        public readonly string CaCertificateHub;
        public readonly string CaCertificateFileWebserver;
        public readonly string CaCertificateWebserver;
        /// <summary>
        /// Zero when the configuration has no ClientSettings element, or that element has no
        /// InactivityTimeoutSeconds attribute.
        /// </summary>
        public readonly int InactivityTimeoutSeconds;

        /// <summary>
        /// Runs once, before the type is first used, so the override is in place before any
        /// GetClientParameters call. An unreadable or malformed server.config throws here, and the
        /// runtime reports that as a TypeInitializationException for every later use of the type.
        /// </summary>
        static MelvolinClientInitParameters()
        {
            // check that an server.config instructs to use a local test server
            string localPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Only a "server.config" beside the executing assembly is read; its root element must
            // be named MelvolinServer, and its text replaces the portal host for every later
            // GetClientParameters call.
            string probingFile = Path.Combine(localPath, "server.config");
            if (File.Exists(probingFile))
            {
                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(File.ReadAllText(probingFile));
                string serverHostname = xmlDoc["MelvolinServer"]?.InnerText.Trim();
                // A missing root element leaves the default host in place; an empty one is taken
                // as given. The text is trimmed, so the host may stand on its own indented line.
                if (serverHostname != null)
                {
                    PortalRootServer = serverHostname;
                }
            }
        }

        /// <summary>
        /// Produces a fresh value on each call from the embedded configuration, using
        /// PortalRootServer as it stands at call time.
        /// </summary>
        internal static MelvolinClientInitParameters GetClientParameters()
        {
            // Logs only when the host differs from the built-in default, so runs without an
            // override write nothing here.
            if (PortalRootServer != DefaultPortalRootServer)
                Logging.Logger.InfoFormat(
                    "creating client parameters for non-default MELVOLIN server {0}",
                    PortalRootServer
                );

            // Replace the default portal server with the one given from configuration
            XmlDocument doc = new XmlDocument();
            // String replacement changes every occurrence of the default host in the embedded XML,
            // which is only the ServerConnection Uri attribute. An override host keeps the same
            // scheme and API path.
            doc.LoadXml(MelvolinClientConf.Replace(DefaultPortalRootServer, PortalRootServer));
            return Parse(doc);
        }

        /// <summary>
        ///     Creates a new instance
        /// </summary>
        /// <param name="connectApiUri">Absolute URI of the connection API</param>
        /// <param name="certificateBaseDirectory">Local path of the certificate directory</param>
        /// <param name="caCertificateFileHub">Filename of the ca certificate</param>
        /// <param name="caCertificateHub">CA certificate in string format</param>
        /// <param name="caCertificateFileWebserver">Filename of the ca certificate</param>
        /// <param name="caCertificateWebserver">CA certificate in string format</param>
        /// <param name="inactivityTimeoutSeconds">Timeout value to detect inactivity of the backend server</param>
        public MelvolinClientInitParameters(Uri connectApiUri, string certificateBaseDirectory, string caCertificateFileHub, string caCertificateHub, string caCertificateFileWebserver, string caCertificateWebserver, int inactivityTimeoutSeconds)
        {
            // GetLeftPart(Authority) keeps the scheme, user info, host and port and drops the
            // path, query and fragment. For example, a URI on port 8443 with path /a/b gives a
            // root on port 8443 with no path.
            ServerRoot = new Uri(connectApiUri.GetLeftPart(UriPartial.Authority));
            ConnectApiUri = ServerRoot.MakeRelativeUri(connectApiUri);

            CertificateBaseDirectory = certificateBaseDirectory;

            CaCertificateFileHub = caCertificateFileHub;
            CaCertificateHub = caCertificateHub;

            CaCertificateFileWebserver = caCertificateFileWebserver;
            CaCertificateWebserver = caCertificateWebserver;
            InactivityTimeoutSeconds = inactivityTimeoutSeconds;
        }

        /// <summary>
        /// change url (back-end API for AKey connection)
        /// </summary>
        public Uri ConnectApiAKeyUri => new Uri(
            ConnectApiUri.OriginalString.Replace("get_connection_info", "get_connection_info_akey"),
            UriKind.Relative);

        /// <summary>
        ///     Creates a new instance.
        /// </summary>
        /// <param name="configuration">Configuration file</param>
        public static MelvolinClientInitParameters Parse(XmlDocument configuration)
        {
            // Requires a Configuration root with a ServerConnection child. The indexer returns
            // null for a missing element, and the chained access then throws.
            XmlElement node = configuration["Configuration"]["ServerConnection"];

            // Certificates is required as well; it is dereferenced below without a null check.
            XmlElement certificates = node["Certificates"];

            // A non-empty CaCertificateFileHub attribute wins, and the inline CaCertificateHub
            // element is then not read at all. With no attribute, or an empty one, the inline
            // element must exist.
            string caCertificateFileHub = GetAttribute(certificates, "CaCertificateFileHub", "");
            string caCertificateStringHub = string.Empty;
            if (string.IsNullOrEmpty(caCertificateFileHub))
            {
                // InnerText returns the PEM block together with the newlines and indentation
                // around it, and the text is passed on untrimmed.
                caCertificateStringHub = certificates["CaCertificateHub"].InnerText;
            }

            // Same rule as for the hub certificate, applied on its own, so one certificate may
            // come from a file and the other inline.
            string caCertificateFileWebserver = GetAttribute(certificates, "CaCertificateFileWebserver", "");
            string caCertificateStringWebserver = string.Empty;
            if (string.IsNullOrEmpty(caCertificateFileWebserver))
            {
                caCertificateStringWebserver = certificates["CaCertificateWebserver"].InnerText;
            }

            // Stays 0 unless a ClientSettings element exists. The embedded configuration has none,
            // so with an ordinary host name GetClientParameters yields 0.
            int inactivityTimeoutSeconds = 0;
            if (configuration["Configuration"]["ClientSettings"] != null)
            {
                // int.Parse throws FormatException for text such as "30s" and OverflowException
                // beyond int range. A present but empty attribute also throws, because only a
                // missing attribute falls back to "0".
                inactivityTimeoutSeconds =
                    int.Parse(GetAttribute(configuration["Configuration"]["ClientSettings"], "InactivityTimeoutSeconds", "0"));
            }

            // The Uri attribute must hold an absolute URI. A missing attribute reads as an empty
            // string, and the Uri constructor rejects it. A missing BaseDir gives an empty
            // directory string.
            return new MelvolinClientInitParameters(
                new Uri(node.GetAttribute("Uri")),
                certificates.GetAttribute("BaseDir"),
                caCertificateFileHub,
                caCertificateStringHub,
                caCertificateFileWebserver,
                caCertificateStringWebserver,
                inactivityTimeoutSeconds);
        }

        /// <summary>
        /// XmlElement.GetAttribute returns an empty string for a missing attribute; this helper
        /// tells absent apart from empty, and only absence returns the default.
        /// </summary>
        private static string GetAttribute(XmlElement node, string attributeName, string defaultValue)
        {
            if (!node.HasAttribute(attributeName))
            {
                return defaultValue;
            }
            return node.GetAttribute(attributeName);
        }

        /// <summary>
        /// Uses only the inline text. This method does not read the file named in
        /// CaCertificateFileWebserver.
        /// </summary>
        public X509Certificate GetWebserverCertificate()
        {
            return CertificateHelper.CreateCertFromTextRepresentation(CaCertificateWebserver);
        }
    }
}
