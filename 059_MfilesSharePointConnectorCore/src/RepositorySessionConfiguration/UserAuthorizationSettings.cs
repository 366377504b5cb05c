/*
 * Holds the OAuth 2.0 settings that a connection uses for user authorization. These are the
 * application type, client credentials, redirect URI, account-selection and logging flags, and a
 * hidden site realm. Name and Protocol are fixed labels, while Resource and TokenEndpoint are
 * plain properties outside the data contract. ValidateConfiguration reports only whether both
 * client credentials are present.
 */
using SolviVio.Configuration;
using System;
using System.Runtime.Serialization;

namespace Mfiles.SharePoint.Connector.Core.RepositorySessionConfiguration
{
    [DataContract]
    public class UserAuthorizationSettings
    {
        [DataMember(Name = "ApplicationType")]
        [JsonConfEditor(Label = "Application Type", HelpText = "The type of the application that is used for authorization. It can be registered to SharePoint or Azure AD. For new connections, you must register the application to Azure AD and use \"Azure AD\" as the application type.", DefaultValue = ApplicationType.SharePoint)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public ApplicationType ApplicationType { get; set; }

        [DataMember(Name = "forceAzureAdApplicationUsage")]
        [JsonConfEditor(Hidden = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public bool ForceAzureAdApplicationUsage { get; set; }

        [DataMember(Name = "Client ID")]
        [JsonConfEditor(Label = "Client ID", HelpText = "The client identity of the connector app installed on SharePoint.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public string ClientId { get; set; }

        [DataMember(Name = "Client Secret")]
        [JsonConfEditor(Label = "Client Secret", HelpText = "The client secret for the connector app installed on SharePoint.")]
        [Security(IsPassword = true, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public string ClientSecret { get; set; }

        /// <summary>
        /// Unlike the other settings here, only a system administrator may change this one.
        /// </summary>
        [DataMember(Name = "Enable Logging")]
        [JsonConfEditor(Label = "Enable Logging for Authorization Events", HelpText = "Set to true if authorization events should be logged to the local machine.", DefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public bool EnableLogging { get; set; }

        /// <summary>
        /// Fixed values, not data members, so they are neither saved nor editable.
        /// </summary>
        public string Name => "SharePoint OAuth";

        public string Protocol => "OAuth 2.0";

        /// <summary>
        /// Not a data member, so it is not saved with the configuration.
        /// </summary>
        public string Resource { get; set; }

        [DataMember(Name = "Redirect URI")]
        [JsonConfEditor(Label = "Redirect URI", HelpText = "URI to redirect to after authorizing the connector app. Has to match the URI set in the connector app on SharePoint.", DefaultValue = "https://localhost/")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public string RedirectUri { get; set; } = "https://localhost";

        /// <summary>
        /// Defaults to true in both the editor and the property initializer.
        /// </summary>
        [DataMember(Name = "promptLogInAs")]
        [JsonConfEditor(Label = "Enable Account Selection with SSO", HelpText = "When this is set to Yes and the user logs in with single sign-on, they can select the account to log in with.", DefaultValue = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public bool PromptLogInAs { get; set; } = true;

        [DataMember(Name = "Site Realm")]
        [JsonConfEditor(Label = "Site Realm", HelpText = "The realm of the SharePoint site to which the connector should connect.", Hidden = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public string SiteRealm { get; set; }

        /// <summary>
        /// Like Resource, it sits outside the data contract and is not saved; it is set only
        /// through its public setter.
        /// </summary>
        public string TokenEndpoint { get; set; }

        /// <summary>
        /// Checks only for null, so an empty or whitespace ClientId or ClientSecret still passes,
        /// and no other setting is examined. Example: ClientId '' with any non-null ClientSecret
        /// returns true.
        /// </summary>
        public bool ValidateConfiguration()
        {
            if (ClientId == null)
            {
                return false;
            }
            if (ClientSecret == null)
            {
                return false;
            }
            return true;
        }
    }
}
