using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using CyviRel.NewOutlook.VaultApplication.Util;
using SolviVio.Configuration;
using SecurityAttribute = SolviVio.Configuration.SecurityAttribute;

namespace CyviRel.NewOutlook.VaultApplication.Configuration
{
    /// <summary>
    /// The application's registration in Entra ID, used to call Microsoft Graph: a client secret
    /// or a certificate (from the machine store by thumbprint, or given as PEM text).
    /// </summary>
    [DataContract, UsesNewOutlookResourceManager]
    public class AuthorizationConfiguration : IEquatable<AuthorizationConfiguration>
    {
        /// <summary>
        /// The DataMember names are the stored keys; renaming them stops existing configurations
        /// from loading.
        /// </summary>
        [DataMember(Name = "clientId", Order = 1)]
        [JsonConfEditor(Label = "Client ID")]
        public string ClientId { get; set; }

        [DataMember(Name = "clientSecret", Order = 2)]
        [JsonConfEditor(Label = "Client secret")]
        [Security(IsPassword = true)]
        public string ClientSecret { get; set; }

        [DataMember(Name = "certificateThumbprint", Order = 3)]
        [JsonConfEditor(Label = "Certificate thumbprint")]
        public string CertificateThumbprint { get; set; }

        [DataMember(Name = "certificate", Order = 4)]
        [JsonConfEditor(Label = "Certificate (PEM)")]
        public string Certificate { get; set; }

        [DataMember(Name = "privateKey", Order = 5)]
        [JsonConfEditor(Label = "Private key (PEM)")]
        [Security(IsPassword = true)]
        public string PrivateKey { get; set; }

        [DataMember(Name = "passphrase", Order = 6)]
        [JsonConfEditor(Label = "Private key passphrase")]
        [Security(IsPassword = true)]
        public string Passphrase { get; set; }

        /// <summary>
        /// Needs a non-blank ClientId plus any one credential. A whitespace-only ClientId fails,
        /// but the credential fields are only checked for empty.
        /// </summary>
        public bool IsConfigured => !string.IsNullOrWhiteSpace(ClientId)
            && (!string.IsNullOrEmpty(ClientSecret) || !string.IsNullOrEmpty(CertificateThumbprint) || !string.IsNullOrEmpty(Certificate));

        /// <summary>
        /// Loads the configured certificate, or null when a client secret is used.
        /// </summary>
        public X509Certificate2 LoadCertificate()
        {
            // The thumbprint wins when both a thumbprint and PEM text are set.
            if (!string.IsNullOrEmpty(CertificateThumbprint))
                return CertificateLoader.LoadCertificateFromStorage(CertificateThumbprint, StoreName.My);
            if (!string.IsNullOrEmpty(Certificate))
                return CertificateLoader.LoadCertificateAsText(Certificate, PrivateKey, Passphrase);
            return null;
        }

        public IEnumerable<ValidationFinding> ValidateConfiguration()
        {
            // The certificate is checked only when no client secret is set. A configured secret
            // skips this check entirely.
            if (string.IsNullOrEmpty(ClientSecret))
            {
                X509Certificate2 certificate = null;
                string error = null;
                // A yield return cannot sit in a try block that has a catch, so the failure is
                // captured here and reported afterwards.
                try
                {
                    certificate = LoadCertificate();
                }
                catch (Exception e)
                {
                    error = e.Message;
                }
                // Also fires when neither certificate field is set, in which case error is null
                // and the message ends after "valid. ".
                if (certificate == null || !certificate.IsValid())
                {
                    yield return new ValidationFinding(
                        ValidationFindingType.Error,
                        "Authorization",
                        "The certificate could not be loaded or is not valid. " + error);
                }
            }
        }

        public override bool Equals(object obj) => Equals(obj as AuthorizationConfiguration);

        /// <summary>
        /// Compares every field including secrets, so changing only a password makes the
        /// configurations unequal.
        /// </summary>
        public bool Equals(AuthorizationConfiguration other)
        {
            return other != null
                && ClientId == other.ClientId
                && ClientSecret == other.ClientSecret
                && CertificateThumbprint == other.CertificateThumbprint
                && Certificate == other.Certificate
                && PrivateKey == other.PrivateKey
                && Passphrase == other.Passphrase;
        }

        /// <summary>
        /// Hashing ClientId alone stays consistent with Equals, because equal objects share a
        /// ClientId. A null ClientId hashes like an empty one.
        /// </summary>
        public override int GetHashCode() => (ClientId ?? "").GetHashCode();
    }

    /// <summary>
    /// Defaults for the per-user settings of the Outlook add-in.
    /// </summary>
    [DataContract, UsesNewOutlookResourceManager]
    public class DefaultUserSettings
    {
        [DataMember(Name = "notifyAboutUnsavedEmailExternalRecipients", Order = 1)]
        [JsonConfEditor(Label = "Notify about unsaved email to external recipients")]
        public bool NotifyAboutUnsavedEmailExternalRecipients { get; set; }

        [DataMember(Name = "notifyAboutUnsavedEmailInternalRecipients", Order = 2)]
        [JsonConfEditor(Label = "Notify about unsaved email to internal recipients")]
        public bool NotifyAboutUnsavedEmailInternalRecipients { get; set; }
    }

    /// <summary>
    /// A configuration that carries the logging configuration.
    /// </summary>
    public interface IConfigurationWithLoggingConfiguration
    {
        SolviVio.Configuration.Logging.ILoggingConfiguration GetLoggingConfiguration();
    }

    /// <summary>
    /// Marks the configuration classes whose texts come from this application's resources.
    /// </summary>
    public class UsesNewOutlookResourceManagerAttribute : SolviVio.Configuration.Resources.ResourceManagerProviderAttribute
    {
        /// <summary>
        /// The base name must match the embedded resource's namespace-qualified name, or text
        /// lookups fail.
        /// </summary>
        private static readonly System.Resources.ResourceManager Texts = new System.Resources.ResourceManager(
            "CyviRel.NewOutlook.VaultApplication.Configuration.ConfigurationTexts", typeof(UsesNewOutlookResourceManagerAttribute).Assembly);

        public override System.Resources.ResourceManager ResourceManager => Texts;
    }
}
