using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using Melvolin.ManagedClient;

namespace Melvolin.ManagedClient.WebSocket
{
    /// <summary>
    /// The custom/inforced MELVOLIN server SSL certificate scheme is defined in this class
    /// Owing to the desire to enable users to connect to a server by an IP address, the certificate definition is moderately abnormal
    /// The principals regarding the SSL certificates are thus:
    ///
    /// The MELVOLIN hosts can be presented to MELVOLIN clients using IP addresses.
    /// To support this, the certificate has a SAN (Subject Alternative Name), typically an extension of therr server's IP address (or possibly DNS name)
    /// This means that to form a secure connection using `wss/TLS` to MELVOLIN the SermerCertificateValidationCallback must by-pass the normal server name verifications
    /// This is performed by the `.CheckSubjectAlternativeName` method.
    ///
    /// In addition the MELVOLIN server needs to have a certificat to offer to connecting clients.
    /// The server does this by having its own ROOT CA SSL certificate and using that to generate a derived `server certificate`, which contains SAN.
    /// 
    /// Client's need to know the server's public root Ca cert so that they can validate the signature of the retrieved SSL cert:
    /// This is done in the `.CheckForMelvolinBasedServerCertificate` method (second override).
    /// 
    /// </summary>
    class MelvolinServerCertificateValidator
    {
        public MelvolinServerCertificateValidator(X509Certificate2 serverRootCaPublicCert, Uri uri)
        {
            this._serverRootCaPublicCert = serverRootCaPublicCert ?? throw new ArgumentNullException( nameof( serverRootCaPublicCert ) );
            _uri = uri;
            _logger = Logging.GetLogger( GetType( ) );
        }

        public bool
            CheckForMelvolinBasedServerCertificate( X509Certificate certificate, SslPolicyErrors sslPolicyErrors )
        {
            // A name mismatch is expected when connecting by IP address. It is cleared only if the
            // certificate's SAN lists the URI host.
            if ( sslPolicyErrors.HasFlag( SslPolicyErrors.RemoteCertificateNameMismatch ) )
            {
                //bypass the name match when we know the cert has a valid SAN
                sslPolicyErrors = CheckSubjectAlternativeName( certificate, sslPolicyErrors, _uri );
            }

            // Any remaining error set other than exactly RemoteCertificateChainErrors ends here,
            // including None after the SAN check cleared a mismatch. The result is then true only
            // for the three loopback host names.
            if ( sslPolicyErrors != SslPolicyErrors.RemoteCertificateChainErrors )
            {
                //for local (non-secure) paths bypass the certificate checking - use security at the azure web host level!
                return _uri.DnsSafeHost == "127.0.0.1" || _uri.DnsSafeHost == "::1" || _uri.DnsSafeHost == "localhost" ;
            }

            try
            {
                // The chain is rebuilt with the configured root added, because the platform's own
                // build reported chain errors.
                X509Chain chainValidator = new X509Chain(  );
                //extend the store to support our own locally created Root CA cert
                chainValidator.ChainPolicy.ExtraStore.Add( _serverRootCaPublicCert );
                //would be great to know why it goes wrong, but trusting to know we trust this cert (se comment above)
                chainValidator.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                // With no revocation check, Build needs no CRL or OCSP lookup.
                chainValidator.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

                if ( !chainValidator.Build( new X509Certificate2( certificate ) ) )
                {
                    //declare that it is not a good certificate
                    return false;
                }

                //have any flags been set (i.e. is chain still not perfect?)
                if ( chainValidator.ChainStatus.Length == 0 )
                {
                    //build process has managed to establish the chain!
                    return true;
                }

                // NoError as the first status is taken as a trusted chain. The root bytes are not
                // compared on this path.
                if ( chainValidator.ChainStatus[0].Status == X509ChainStatusFlags.NoError )
                {
                    //build process has managed to establish the chain!
                    return true;
                }

                // UntrustedRoot is accepted only if every status is UntrustedRoot or NoError, and
                // the last chain element is byte-for-byte the configured root.
                if ( chainValidator.ChainStatus[0].Status == X509ChainStatusFlags.UntrustedRoot )
                {
                    //as shown below the chain could only get as far as the end (final) certificate - but is that ours?
                    //i.e. Root -> server01 -> server01 IP v4 -> end, where end is our server01 IP v4 cert, which is not self signed - only the ultimate trust root (Nothing above it) is not trusted, but we know its ours!
                    //
                    //Alias                        Status                                Flags
                    //                             Untrusted                 UntrustedRoot
                    //                             Untrusted                 UntrustedRoot
                    //                             Untrusted                 UntrustedRoot
                    //                             OK                        NoError
                    
                    if ( chainValidator.ChainStatus.All( s => s.Status == X509ChainStatusFlags.UntrustedRoot ||
                                                              s.Status == X509ChainStatusFlags.NoError ) &&
                         EndOfChainIsCaProvided( chainValidator ) )
                    {
                        return true;
                    }
                }
            }
            catch ( Exception e)
            {
                // Any exception is logged, and the certificate is rejected by the return below.
                _logger.ErrorFormat( "{1} - failed to validate SSL cert of {0}: {2}", _uri, this, e );
            }

            return false;
        }

        /// <summary>
        /// This matches RemoteCertificateValidationCallback, so SslStream calls it during
        /// AuthenticateAsClientAsync. Even with no policy errors, the chain must still end at the
        /// configured root.
        /// </summary>
        public bool CheckForMelvolinBasedServerCertificate( object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors )
        {
            //Broadly, there are two ways that this can be called
            //Firstly, it could be called from `OpenAsync` where the `sslPolicyErrors` list is blank but the final cert in the chain is not the CA root
            //Secondly, it can be called from a general SSL connection MELVOLIN created cert using IP or DNS as endpoint name
            //In this case the certificate is local (contains SAN list) and thus bypasses the Name checks (provided the server has created its MELVOLIN sourced cert ok)
            //That is to say this is the general utility of this function: Determining whether we trust what we're handed
            if ( sslPolicyErrors == SslPolicyErrors.None )
            {
                //the connection URI is WSS (i.e. secure) and the cert offered is MELVOLIN Root CA based therefore:
                return EndOfChainIsCaProvided( chain );
            }


            // When errors are reported, the SAN and private-root checks of the other overload
            // decide.
            return CheckForMelvolinBasedServerCertificate( certificate, sslPolicyErrors );
        }

        /// <summary>
        /// Returns the errors with RemoteCertificateNameMismatch removed when the SAN lists
        /// uri.DnsSafeHost. Otherwise they come back unchanged, also after an exception.
        /// </summary>
        private SslPolicyErrors CheckSubjectAlternativeName( X509Certificate certificate, SslPolicyErrors sslPolicyErrors, Uri uri )
        {
            //see: https://stackoverflow.com/questions/2568795/understanding-x509-subject-alternative-name/2589246
            //Broadly:
            //CN is meant to validate the identity of the host involved only. Selfsigned name = <each name defined>
            //
            //BUT it has been observed that the SAN - DNS entries are also honoured when validating the identity of the host in question
            //https://security.stackexchange.com/questions/34245/how-does-a-browser-validate-that-a-multi-domain-certificate-will-apply-to-all-th

            try
            {
                X509Certificate2 alternativeNameCert = new X509Certificate2(certificate);
                var enumerator = alternativeNameCert.Extensions.GetEnumerator();
                while ( enumerator.MoveNext( ) )
                {
                    var extension = enumerator.Current;
                    var edata = new AsnEncodedData( extension.Oid, extension.RawData );
                    if ( edata?.Oid?.Value == "2.5.29.17"  /*SubjectAlternativeName*/ )
                    {
                        //see: https://codereview.stackexchange.com/questions/208623/process-x509-subjectalternative-name-for-my-server-program
                        string[] extensionValues = edata.Format( true ).Split( new[] { '\n', ',' } );
                        // One slot per formatted entry. Entries without ':' or '=' stay empty and
                        // never match a host.
                        string[] keyPairStrings = new string[extensionValues.Length];
                        for ( int i = 0 ; i < extensionValues.Length ; i++ )
                        {
                            keyPairStrings[i] = string.Empty;
                            //split at the first separator only, so an IPv6 address keeps its colons
                            string[] keyValue = extensionValues[i].Split( new[] { ':', '=' }, 2 );
                            if ( keyValue.Length == 2 )
                            {
                                // Splitting on '\n' leaves a '\r' behind when lines end in \r\n,
                                // so it is trimmed first.
                                keyPairStrings[i] = keyValue[1].Trim( '\r' ).Trim( ); //odd, but it is what it is!
                                //an IPv6 address is written out in full, while the uri host has its short form
                                if ( keyPairStrings[i].Contains( ':' ) && IPAddress.TryParse( keyPairStrings[i], out IPAddress address ) )
                                {
                                    // For example, 2001:0db8:0000:0000:0000:0000:0000:0001 becomes
                                    // 2001:db8::1, the short form the URI host uses.
                                    keyPairStrings[i] = address.ToString( );
                                }
                            }

                        }
                        // The match is exact and case-sensitive against DnsSafeHost.
                        if ( keyPairStrings.Contains( uri.DnsSafeHost ) )
                        {
                            sslPolicyErrors &= ~SslPolicyErrors.RemoteCertificateNameMismatch;
                        }
                    }
                }
            }
            catch ( Exception e)
            {
                _logger.ErrorFormat( "{1} - failed to validate SSL cert / alternative name of {0}: {2}", uri, this, e );
            }
            
            return sslPolicyErrors;
        }
        
        /// <summary>
        /// At least two elements are required, so a chain made only of the server certificate never
        /// passes, even if it equals the configured root.
        /// </summary>
        private bool EndOfChainIsCaProvided( X509Chain chain )
        {
            //Checking the CA Root is not a sufficient condition, for instance it may also be shared with other parties:
            //The best thing would be to do extend this code to check the Organizational Unit Name OU - this would need to be site specific though.
            return chain.ChainElements.Count > 1 &&
                   chain.ChainElements[chain.ChainElements.Count- 1]
                                                .Certificate.RawData.SequenceEqual( _serverRootCaPublicCert.RawData );
        }

        private readonly X509Certificate2 _serverRootCaPublicCert;
        private readonly Uri              _uri;
        private readonly IAnyLog          _logger;
    }
}
