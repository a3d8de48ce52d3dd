/*
 * Turns PEM-style certificate text into an X509Certificate2 by removing the BEGIN and END markers
 * and decoding the rest as Base64.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Melvolin.ManagedClient.Internal
{
    internal static class CertificateHelper
    {
        internal static X509Certificate2 CreateCertFromTextRepresentation(string caCertificateServer)
        {
            // remove cert prefix and suffix and convert from base64 to binary
            caCertificateServer = caCertificateServer.Replace("-----BEGIN CERTIFICATE-----", null)
                                                     .Replace("-----END CERTIFICATE-----", null);
            // FromBase64String ignores the line breaks left in the text; any other non-Base64
            // character makes it throw FormatException.
            return new X509Certificate2(Convert.FromBase64String(caCertificateServer));
        }
    }
}
