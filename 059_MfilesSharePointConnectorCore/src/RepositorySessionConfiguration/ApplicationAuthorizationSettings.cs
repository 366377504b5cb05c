/*
 * Holds the Azure AD app-only principal settings for a connection, checks them when the
 * configuration is validated, and decides per authentication reason whether a session uses that
 * principal. ValidateConfiguration picks one of three exclusive outcomes, using the previous
 * configuration. When a client ID is set, it defers to ValidateApplicationSettings, which checks
 * the client ID and then looks for a usable certificate. The certificate is sought first in the
 * machine store by thumbprint and then in the PEM text.
 * ShallUseAppPrincipalForSessionAuthorization needs both a qualifying reason and a non-blank
 * client ID.
 */
using CyviRel.Extensibility.ExternalRepositories;
using SolviVio.Configuration;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
namespace Mfiles.SharePoint.Connector.Core.RepositorySessionConfiguration
{
    [DataContract]
    public class ApplicationAuthorizationSettings
    {
        /// <summary>
        /// Must parse as a GUID for validation to pass; whether it is blank also decides
        /// IsConfigured.
        /// </summary>
        [DataMember(Name = "clientID")]
        [JsonConfEditor(Label = "Client ID", HelpText = "The client identity of the Azure AD app-only principal.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public string ClientId { get; set; }

        /// <summary>
        /// Checked before the PEM fields. When a certificate is found by this thumbprint, the PEM,
        /// key and passphrase are not examined.
        /// </summary>
        [DataMember(Name = "certificateThumbprint")]
        [JsonConfEditor(Label = "Thumbprint for Private Client Certificate", HelpText = "The thumbprint for the private client certificate used by the Azure AD application principal. The certificate must be installed to the \"Personal\" location of the local machine certificate store.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public string PrivateCertificateThumbprint { get; set; }

        [DataMember(Name = "publicCertificatePem")]
        [MultilineTextEditor(Label = "Public Client Certificate", HelpText = "The public client certificate as text for the Azure AD application principal.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin, IsPassword = true)]
        public string PublicCertificatePem { get; set; }

        /// <summary>
        /// Used only together with PublicCertificatePem; an empty key with a PEM present yields a
        /// warning.
        /// </summary>
        [DataMember(Name = "privateKey")]
        [MultilineTextEditor(Label = "Private Key", HelpText = "The private key for the client certificate used by the Azure AD application principal.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin, IsPassword = true)]
        public string PrivateKey { get; set; }

        [DataMember(Name = "passphrase")]
        [MultilineTextEditor(Label = "Passphrase", HelpText = "The passphrase that is used to decrypt the encrypted RSA private key.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin, IsPassword = true)]
        public string Passphrase { get; set; }

        /// <summary>
        /// When set, a blank ClientId becomes a validation error instead of simply leaving the
        /// principal unused.
        /// </summary>
        [DataMember(Name = "forceAzureADAppPrincipalUsage")]
        [JsonConfEditor(Hidden = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public bool ForceAzureADAppPrincipalUsage { get; set; }

        /// <summary>
        /// Read only for the common-user reason in ShallUseAppPrincipalForSessionAuthorization;
        /// background and indexing reasons ignore it.
        /// </summary>
        [DataMember(Name = "appOnlyPrincipalForCommonUser")]
        [JsonConfEditor(Label = "Use App-Only Principal for Common User", HelpText = "If this is set to Yes, the connector executes requests by the common user in the context of the app-only principal.", DefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public bool AppOnlyPrincipalForCommonUser { get; set; }

        [DataMember(Name = "awareness")]
        [JsonConfEditor(Hidden = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public AzureAdAwareness Awareness { get; set; }

        /// <summary>
        /// True for any ClientId containing non-whitespace text, even one that is not a GUID;
        /// ValidateApplicationSettings reports that case.
        /// </summary>
        public bool IsConfigured => !string.IsNullOrWhiteSpace(ClientId);

        /// <summary>
        /// The branches are checked in order and only one runs. Example: forced usage with a blank
        /// ClientId gives a single error and skips every certificate check. A blank ClientId where
        /// the old configuration had one gives the removal error. Leaving both blank yields
        /// nothing.
        /// </summary>
        public IEnumerable<ValidationFinding> ValidateConfiguration(bool isNewConfiguration, Configuration oldConfiguration)
        {
            const string category = "Application Authorization";

            if (this.ForceAzureADAppPrincipalUsage && !this.IsConfigured)
            {
                string description = "Azure AD application principal configuration is required, but is not set.";
                yield return new ValidationFinding(ValidationFindingType.Error, category, description);
            }
            else if (!String.IsNullOrEmpty(oldConfiguration?.AppPrincipalSettings?.ClientId) && !this.IsConfigured)
            {
                string description = "Azure AD application principal configuration cannot be removed from old connections.";
                yield return new ValidationFinding(ValidationFindingType.Error, category, description);
            }
            else if (this.IsConfigured)
            {
                var findings = ValidateApplicationSettings(this);

                foreach (var finding in findings ?? Enumerable.Empty<ValidationFinding>())
                {
                    yield return finding;
                }
            }
        }

        /// <summary>
        /// Reports every problem rather than stopping at the first. found tracks whether any
        /// certificate source succeeded. Example: a thumbprint with no matching certificate and an
        /// empty PEM yields a warning and then the unavailable-certificate error.
        /// </summary>
        private static IEnumerable<ValidationFinding> ValidateApplicationSettings(ApplicationAuthorizationSettings settings)
        {
            const string category = "Application Authorization";

            // An invalid client ID is reported, but the certificate checks still run afterwards.
            if (String.IsNullOrEmpty(settings.ClientId) || !Guid.TryParse(settings.ClientId, out _))
            {
                string description = "The client ID is invalid.";
                yield return new ValidationFinding(ValidationFindingType.Error, category, description);
            }

            bool found = false;
            if (!String.IsNullOrEmpty(settings.PrivateCertificateThumbprint))
            {
                var certificate = CertificateLoader.LoadCertificateFromStorage(settings.PrivateCertificateThumbprint);
                if (certificate == null)
                {
                    string description = "A suitable certificate can't be found by thumbprint from the \"Personal\" location of the local machine certificate store.";
                    yield return new ValidationFinding(ValidationFindingType.Warning, category, description);
                }
                else
                {
                    found = true;
                }
            }

            // The PEM path is a fallback, tried only when no certificate came from the store.
            if (!found && !String.IsNullOrEmpty(settings.PublicCertificatePem))
            {
                if (String.IsNullOrEmpty(settings.PrivateKey))
                {
                    string description = "The private key is unavailable.";
                    yield return new ValidationFinding(ValidationFindingType.Warning, category, description);
                }
                else
                {
                    // If any of the three fields holds the literal four-asterisk value, the
                    // certificate counts as found without any load being attempted.
                    if (settings.PublicCertificatePem == "****" || settings.PrivateKey == "****" || settings.Passphrase == "****")
                    {
                        found = true;
                    }
                    else
                    {
                        var certificate = CertificateLoader.LoadCertificateAsText(settings.PublicCertificatePem, settings.PrivateKey, settings.Passphrase);
                        if (certificate == null)
                        {
                            string description = "The client certificate can't be loaded from the configuration.";
                            yield return new ValidationFinding(ValidationFindingType.Warning, category, description);
                        }
                        else
                        {
                            found = true;
                        }
                    }
                }
            }

            // Raised as an error even when a warning above has already described the specific
            // cause.
            if (!found)
            {
                string description = "The client private certificate is unavailable. It can't be found from the certificate manager nor loaded from the configuration.";
                yield return new ValidationFinding(ValidationFindingType.Error, category, description);
            }
        }

        /// <summary>
        /// Example: Indexing with ClientId set returns true. UserCredentialsIsCommonUser follows
        /// AppOnlyPrincipalForCommonUser, but only when ClientId is set.
        /// UserCredentialsIsNotCommonUser and any reason not listed return false.
        /// </summary>
        public bool ShallUseAppPrincipalForSessionAuthorization(AuthenticationReason authenticationReason)
        {
            bool configured = false;

            switch (authenticationReason)
            {
                case AuthenticationReason.BackgroundOperation:
                case AuthenticationReason.Indexing:
                    configured = true;
                    break;

                case AuthenticationReason.UserCredentialsIsCommonUser:
                    configured = this.AppOnlyPrincipalForCommonUser;
                    break;

                case AuthenticationReason.UserCredentialsIsNotCommonUser:
                    configured = false;
                    break;
            }

            if (!configured || !this.IsConfigured)
            {
                return false;
            }

            return true;
        }
    }
}
