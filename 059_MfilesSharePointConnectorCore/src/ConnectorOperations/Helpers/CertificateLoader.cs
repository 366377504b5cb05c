/*
 * Produces the X509 client certificate, with its private key, that authorizes the connector
 * application. LoadCertificate first looks in the local machine's personal store by thumbprint. If
 * that yields nothing, it builds a certificate from a PEM public certificate plus a PEM RSA
 * private key, which may be passphrase-protected. Both loaders swallow their own exceptions and
 * return null. The only error a caller sees is the AccessDeniedException thrown when neither
 * source yields a certificate.
 */
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using X509Certificate = System.Security.Cryptography.X509Certificates.X509Certificate;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.Helpers
{
    public static class CertificateLoader
    {
        public static X509Certificate2 LoadCertificate(RepositorySessionConfiguration.ApplicationAuthorizationSettings appPrincipalSettings)
        {
            X509Certificate2 authorizationCertificate = null;

            if (!string.IsNullOrEmpty(appPrincipalSettings.PrivateCertificateThumbprint))
            {
                authorizationCertificate = LoadCertificateFromStorage(appPrincipalSettings.PrivateCertificateThumbprint);
            }

            // The fallback runs when no thumbprint is configured or when the thumbprint found
            // nothing. Both PEM strings must be non-empty, while the passphrase may be empty.
            if (authorizationCertificate == null && !string.IsNullOrEmpty(appPrincipalSettings.PublicCertificatePem) && !string.IsNullOrEmpty(appPrincipalSettings.PrivateKey))
            {
                authorizationCertificate = LoadCertificateAsText(appPrincipalSettings.PublicCertificatePem, appPrincipalSettings.PrivateKey, appPrincipalSettings.Passphrase);
            }

            if (authorizationCertificate == null)
            {
                throw new AccessDeniedException("The connector application can't be authorized because the client certificate can't be loaded.");
            }

            return authorizationCertificate;
        }

        public static X509Certificate2 LoadCertificateFromStorage(string thumbprint)
        {
            X509Store x509Store = null;
            
            try
            {
                x509Store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                x509Store.Open(OpenFlags.ReadOnly);

                // validOnly is false, so expired or untrusted certificates also match. When
                // several certificates share the thumbprint, the first match is returned.
                var certCollection = x509Store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);

                if (certCollection.Count > 0)
                {
                    return certCollection[0];
                }
                else
                {
                    // Thrown only to reach the catch below, which turns not-found into a null
                    // result, the same as a store failure.
                    throw new Exception($"A suitable certificate can't be found with this thumbprint: {thumbprint}.");
                }
            }
            catch (Exception)
            {
                // ignored
                return null;
            }
            finally
            {
                // Closes the store on every path, including the early return and the swallowed
                // exception. The null check covers a failure in the store constructor.
                x509Store?.Close();
            }
        }

        public static X509Certificate2 LoadCertificateAsText(string certificateAsPem, string privateKey, string passphrase)
        {
            try
            {

                // The certificate text is encoded as ASCII bytes and passed to the
                // X509Certificate2 constructor; only its public part is used from here.
                var publicKey = new X509Certificate2(System.Text.Encoding.ASCII.GetBytes(certificateAsPem));

                var rsaParameters = ImportPrivateKey(privateKey, passphrase);
                var privateRsaKey = RSA.Create();
                privateRsaKey.ImportParameters(rsaParameters);

                // CopyWithPrivateKey returns a new certificate that combines the public
                // certificate with the imported key. A key that does not match the certificate
                // throws, so the method returns null.
                return publicKey.CopyWithPrivateKey(privateRsaKey);
            }
            catch (Exception)
            {
                return null;
            }

        }

        private static RSAParameters ImportPrivateKey(string privateKey, string passphrase)
        {
            PemReader pemReader;
            // With an empty passphrase the key is read unencrypted; otherwise PasswordFinder
            // supplies the passphrase to decrypt it.
            if (string.IsNullOrEmpty(passphrase))
            {
                pemReader = new PemReader(new StringReader(privateKey));
            }
            else
            {
                pemReader = new PemReader(new StringReader(privateKey), new PasswordFinder(passphrase));
            }

            var keyObject = pemReader.ReadObject();

            RsaPrivateCrtKeyParameters parameters;
            // These are exact type checks. The reader yields either the private key parameters
            // alone or a key pair, depending on the PEM content, and only those two forms are
            // accepted. A null result from ReadObject throws on GetType, which
            // LoadCertificateAsText turns into null.
            if (keyObject.GetType() == typeof(RsaPrivateCrtKeyParameters))
            {
                parameters = (RsaPrivateCrtKeyParameters)keyObject;
            }
            else if (keyObject.GetType() == typeof(Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair))
            {
                parameters = (RsaPrivateCrtKeyParameters)((Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair)keyObject).Private;
            }
            else
            {
                throw new Exception("The private key is invalid.");
            }

            // Converts the Bouncy Castle key parameters into the RSAParameters structure that
            // RSA.ImportParameters expects.
            return Org.BouncyCastle.Security.DotNetUtilities.ToRSAParameters(parameters);
        }
    }
}
