/*
 * Builds X509Certificate2 objects in one of two ways: by thumbprint lookup in a LocalMachine
 * store, or from PEM certificate text plus a PEM private key parsed with BouncyCastle. Both public
 * loaders catch every exception, log it through the optional logger and return null instead of
 * throwing. The text path converts the BouncyCastle RSA key to .NET RSAParameters and attaches it
 * to the parsed certificate.
 */
using SolviVio.Configuration.Logging;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace CyviRel.NewOutlook.VaultApplication.Util
{
    /// <summary>
    /// Contains operations to load a certificate from an existing entity or the text content of a file.
    /// </summary>
    public class CertificateLoader
    {
        /// <summary>
        /// Loads a certificate from a store.
        /// </summary>
        /// <param name="thumbprint">Thumbprint of the certificate to load.</param>
        /// <param name="storeName">Name of the store holding the certificate.</param>
        /// <param name="logger">Logger instance for debug purposes.</param>
        /// <returns>The loaded certificate.</returns>
        public static X509Certificate2 LoadCertificateFromStorage(string thumbprint, StoreName storeName, ILogger logger = null)
        {
            // Declared outside the try so the finally block can close it; the null-conditional
            // there covers a constructor failure.
            X509Store certStore = null;
            try
            {
                certStore = new X509Store(storeName, StoreLocation.LocalMachine);
                certStore.Open(OpenFlags.ReadOnly);
                // validOnly is false, so expired or untrusted certificates are returned too and
                // any validity check is left to the caller.
                var foundCertificates = certStore.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
                X509Certificate2 cert = null;
                // With several matches the first one wins; with none, an error is logged and null
                // is returned.
                if (foundCertificates.Count > 0)
                {
                    cert = foundCertificates[0];
                }
                else
                {
                    logger?.Error($"{ErrorMessages.FailedToLoadCertificateFromStore}");
                }
                return cert;
            }
            catch (Exception exception)
            {
                logger?.Error(exception, $"{ErrorMessages.FailedToLoadCertificateFromStore}");
                return null;
            }
            finally
            {
                certStore?.Close();
            }
        }

        /// <summary>
        /// Loads a certificate from a text content containing the certificate and the private key.
        /// </summary>
        /// <param name="certificateAsPem">Certificate.</param>
        /// <param name="privateKey">Private key.</param>
        /// <param name="passphrase">Passphrase to read the key.</param>
        /// <param name="logger">Logger instance for debug purposes.</param>
        /// <returns></returns>
        public static X509Certificate2 LoadCertificateAsText(string certificateAsPem, string privateKey, string passphrase, ILogger logger = null)
        {
            try
            {
                var cert = new X509Certificate2(Encoding.ASCII.GetBytes(certificateAsPem));
                // ImportPrivateKey throws on a wrong passphrase, missing PEM data or a non-RSA
                // key; the catch below turns that into null.
                var key = RSA.Create(ImportPrivateKey(privateKey, passphrase));
                
                // Returns a new certificate carrying the key and throws if the key does not match
                // the certificate's public key.
                return RSACertificateExtensions.CopyWithPrivateKey(cert, key);
            }
            catch (Exception exception)
            {
                logger?.Error(exception, $"{ErrorMessages.FailedToLoadCertificateAsText}");
                return null;
            }
        }

        private static RSAParameters ImportPrivateKey(string privateKey, string passphrase)
        {
            PemReader pemReader;

            // Without a passphrase no password finder is given, so only an unencrypted PEM key can
            // be read.
            if (string.IsNullOrEmpty(passphrase))
            {
                pemReader = new PemReader(new StringReader(privateKey));
            }
            else
            {
                pemReader = new PemReader(new StringReader(privateKey), new PasswordFinder(passphrase));
            }

            // Reads only the first PEM object; if there is none the GetType call below throws,
            // which the caller's catch handles.
            var privateKeyObject = pemReader.ReadObject();

            RsaPrivateCrtKeyParameters privateRsaParams;
            
            // Exact type comparison: either bare RSA CRT parameters or a key pair whose private
            // half is taken.
            if (privateKeyObject.GetType() == typeof(RsaPrivateCrtKeyParameters))
            {
                privateRsaParams = (RsaPrivateCrtKeyParameters)privateKeyObject;
            }
            else if (privateKeyObject.GetType() == typeof(AsymmetricCipherKeyPair))
            {
                // Throws InvalidCastException when the pair holds a non-RSA private key.
                privateRsaParams = (RsaPrivateCrtKeyParameters)((AsymmetricCipherKeyPair)privateKeyObject).Private;
            }
            else
            {
                throw new Exception("Invalid private key.");
            }

            return DotNetUtilities.ToRSAParameters(privateRsaParams);
        }

        /// <summary>
        /// Hands the stored passphrase to PemReader when it decrypts an encrypted key, as a new
        /// char array on each call.
        /// </summary>
        private class PasswordFinder : IPasswordFinder
        {
            private readonly string password;

            public char[] GetPassword()
            {
                return password.ToCharArray();
            }

            public PasswordFinder(string password)
            {
                this.password = password;
            }
        }

    }
}
