// Stand-in for the service's portal and hub (not the real service): their TLS certificates, issued
// at start by a test certificate authority that clients trust through SSL_CERT_FILE.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Melvolin.StandIn
{
    /// <summary>
    /// A test CA and the server certificates it issues. The CA is kept as PEM in a file (its key
    /// beside it, ".key"), so that a client process started with SSL_CERT_FILE pointing at that file
    /// trusts it; a CA found there is reused, so several stand-in processes share one.
    /// </summary>
    public sealed class StandInCertificates : IDisposable
    {
        private StandInCertificates(X509Certificate2 ca)
        {
            Ca = ca;
        }

        /// <summary>The test CA, with its private key.</summary>
        public X509Certificate2 Ca { get; }

        /// <summary>
        /// Loads the CA from <paramref name="caFile"/>, or creates one and writes it there.
        /// </summary>
        public static StandInCertificates LoadOrCreate(string caFile)
        {
            var keyFile = Path.ChangeExtension(caFile, ".key");
            if (File.Exists(caFile) && File.Exists(keyFile))
            {
                var found = X509Certificate2.CreateFromPemFile(caFile, keyFile);
                if (found.NotAfter > DateTime.Now.AddDays(1))
                {
                    return new StandInCertificates(found);
                }
            }

            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=Melvolin stand-in test CA", key, HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            var ca = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(caFile)));
            File.WriteAllText(keyFile, key.ExportPkcs8PrivateKeyPem());
            File.WriteAllText(caFile, ca.ExportCertificatePem() + "\n");
            return new StandInCertificates(ca);
        }

        /// <summary>
        /// Issues a TLS server certificate for the given names and addresses.
        /// </summary>
        public X509Certificate2 Issue(string commonName, string[] dnsNames, IPAddress[] addresses)
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=" + commonName, key, HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(Ca, true, false));
            var names = new SubjectAlternativeNameBuilder();
            foreach (var dnsName in dnsNames)
            {
                names.AddDnsName(dnsName);
            }

            foreach (var address in addresses)
            {
                names.AddIpAddress(address);
            }

            request.CertificateExtensions.Add(names.Build());
            using var issued = request.Create(Ca, DateTimeOffset.Now.AddDays(-1), Ca.NotAfter.AddDays(-1),
                RandomNumberGenerator.GetBytes(16));
            using var withKey = issued.CopyWithPrivateKey(key);
            // Reloaded from PKCS#12 so that TLS servers get a certificate with a stored key.
            return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
        }

        public void Dispose()
        {
            Ca.Dispose();
        }
    }
}
