/*
 * Turns connector settings into authentication plugin descriptions, and turns a stored OAuth
 * plugin description back into the key/value settings an access-token collector reads. Two OAuth
 * flavours are supported, told apart only by the plugin Name: a SharePoint add-in registration and
 * an Azure AD app registration. The Name given when a plugin is created is the one
 * GetAccessTokenCollectorConfiguration later matches to choose a builder. A basic-authentication
 * plugin is also offered, and it is never marked as the default.
 */
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using Mfiles.SharePoint.Connector.Core.ExtensionMethods;
using Mfiles.SharePoint.Connector.Core.RepositorySessionConfiguration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Mfiles.SharePoint.Connector.Core.Factories
{
    public class AuthenticationInfoFactory
    {
        public const string BasicProviderName = "CyviRel.AuthenticationProviders.Basic";
        public const string OAuthProviderName = "CyviRel.AuthenticationProviders.OAuth";
        public const string BasicAuthenticationName = "SharePoint Basic";
        public const string OAuthAuthenticationWithSharePointName = "SharePoint OAuth";
        public const string OAuthAuthenticationWithAzureAdName = "Azure AD OAuth";
        public const string ClientCertificateCredentialName = "ClientCertificateCredential";
        public const string SharePointPrincipal = "00000003-0000-0ff1-ce00-000000000000";

        /// <summary>
        /// Finds the OAuth plugin by provider name, compared case-insensitively. Throws
        /// InvalidOperationException when no plugin matches. Throws AuthenticationFailedException
        /// when the chosen plugin's Name is neither of the two OAuth names.
        /// </summary>
        public static Dictionary<string, string> GetAccessTokenCollectorConfiguration(AuthenticationInfoCollection authPlugins, string clientSecret)
        {
            AuthenticationInfo authInfo = null;
            // The loop does not stop at the first match, so if several plugins carry the OAuth
            // provider name, the last one wins.
            foreach (AuthenticationInfo authInfoItem in authPlugins)
            {
                if (authInfoItem.ProviderName.EqualsCaseInsensitive(OAuthProviderName))
                {
                    authInfo = authInfoItem;
                }
            }
            if (authInfo == null)
            {
                throw new InvalidOperationException("The OAuth authentication plugin information can't be found.");
            }

            // Unlike the provider check above, the Name comparison is exact and case-sensitive.
            if (authInfo.Name == OAuthAuthenticationWithSharePointName)
            {
                return CreateAccessTokenCollectorConfigurationWithSharePointApp(authInfo.Configuration, clientSecret);
            }
            else if (authInfo.Name == OAuthAuthenticationWithAzureAdName)
            {
                return CreateAccessTokenCollectorConfigurationWithAzureAdApp(authInfo.Configuration, clientSecret);
            }
            else
            {
                throw new AuthenticationFailedException("The plugin name \"" + authInfo.Name +
                                                        "\" for the OAuth user authorization in invalid.");
            }
        }

        /// <summary>
        /// SharePoint add-in form: the client id is qualified with the realm, so ClientID "abc" and
        /// SiteRealm "r1" give client_id "abc@r1", and the realm is also passed on separately. A
        /// missing ClientID, SiteRealm, RedirectURI, Resource or TokenEndpoint key throws
        /// KeyNotFoundException from the dictionary indexer.
        /// </summary>
        private static Dictionary<string, string> CreateAccessTokenCollectorConfigurationWithSharePointApp(Dictionary<string, string> configuration, string clientSecret)
        {
            string clientId = configuration["ClientID"];
            string siteRealm = configuration["SiteRealm"];

            return new Dictionary<string, string>()
            {
                {"client_id", (clientId + "@" + siteRealm)},
                {"client_secret", clientSecret},
                {"redirect_uri", configuration["RedirectURI"]},
                {"resource", configuration["Resource"]},
                {"TokenEndpoint", configuration["TokenEndpoint"]},
                {"SiteRealm", siteRealm}
            };
        }

        /// <summary>
        /// Azure AD form: the client id is used as is, a "scope" entry replaces "resource", and
        /// offline_access is put in front of the stored scope, so Scope "S" becomes "offline_access
        /// S".
        /// </summary>
        private static Dictionary<string, string> CreateAccessTokenCollectorConfigurationWithAzureAdApp(Dictionary<string, string> configuration, string clientSecret)
        {
            return new Dictionary<string, string>()
            {
                {"client_id", configuration["ClientID"]},
                {"client_secret", clientSecret},
                {"redirect_uri", configuration["RedirectURI"]},
                {"scope", "offline_access " + configuration["Scope"]},
                {"TokenEndpoint", configuration["TokenEndpoint"]},
                {"SiteRealm", configuration["SiteRealm"]}
            };
        }


        /// <summary>
        /// Any application type other than SharePoint takes the Azure AD branch, which receives
        /// siteRealm as its tenant id. Both branches use config.Location as the site URL.
        /// </summary>
        public static AuthenticationInfo CreateOAuthAuthenticationInfo(Configuration config, string siteRealm)
        {
            UserAuthorizationSettings oAuthConfig = config.OAuthAuthorization;
            if (oAuthConfig.ApplicationType == ApplicationType.SharePoint)
            {
                return CreateOAuthAuthenticationInfoForSharePointApp(oAuthConfig, siteRealm, config.Location);
            }
            else // oAuthConfig.ApplicationType == AadApplicationType.AzureAd
            {
                return CreateOAuthAuthenticationInfoForAzureAdApp(oAuthConfig, siteRealm, config.Location);
            }
        }


        public static AuthenticationInfo CreateOAuthAuthenticationInfoForSharePointApp(
            UserAuthorizationSettings oAuthConfig, string siteRealm, string siteUrl)
        {
            string host = siteUrl?.ReplaceCaseInsensitive("https://", "").TrimEnd('/') ?? "";
            string domain = host.Split('/').First();

            // The authorization page sits under the full site path, not just the host.
            string authorizationEndpoint = "https://" + host + "/_layouts/oauthauthorize.aspx";
            // The token endpoint depends only on the realm, not on the site URL.
            string tokenEndpoint = "https://accounts.accesscontrol.windows.net/" + siteRealm + "/tokens/OAuth/2";

            // With the domain above, the resource becomes
            // "<principal>/contoso.sharepoint.com@<realm>".
            string resource = GetFormattedPrincipal(SharePointPrincipal, domain, siteRealm);

            // AuthorizationOnly and IsDefault are both true, and PKCE is switched off through the
            // plugin's configuration dictionary.
            OAuthAuthenticationInfo authenticationInfo = new OAuthAuthenticationInfo(OAuthAuthenticationWithSharePointName)
            {
                AuthorizationEndpoint = authorizationEndpoint,
                ClientId = oAuthConfig.ClientId,
                EnableLogging = oAuthConfig.EnableLogging,
                Protocol = oAuthConfig.Protocol,
                RedirectUri = oAuthConfig.RedirectUri,
                Resource = resource,
                TokenEndpoint = tokenEndpoint,
                SiteRealm = siteRealm,
                AuthorizationOnly = true,
                IsDefault = true,
                Configuration = {["UsePkceWithAuthorizationCode"] = "false"}
            };

            return authenticationInfo;
        }


        /// <summary>
        /// Builds the authorize and token endpoints from the tenant id, and derives a single scope
        /// from the site's scheme and host.
        /// </summary>
        public static AuthenticationInfo CreateOAuthAuthenticationInfoForAzureAdApp(
            UserAuthorizationSettings oAuthConfig, string tenantId, string siteUrl)
        {
            // Azure AD OAuth 2.0 v2.0 endpoint: https://learn.microsoft.com/en-us/azure/active-directory/develop/v2-protocols
            var authorizationEndpoint =
                "https://login.microsoftonline.com/" + tenantId + "/oauth2/v2.0/authorize";
            var tokenEndpoint = "https://login.microsoftonline.com/" + tenantId + "/oauth2/v2.0/token";

            // new Uri throws for a null or relative site URL, whereas the SharePoint variant
            // tolerates a null URL.
            Uri uri = new Uri(siteUrl);
            var scope = uri.Scheme + "://" + uri.Host + "/.default";

            var authenticationInfo = new OAuthAuthenticationInfo(OAuthAuthenticationWithAzureAdName)
            {
                AuthorizationEndpoint = authorizationEndpoint,
                TokenEndpoint = tokenEndpoint,
                ClientId = oAuthConfig.ClientId,
                EnableLogging = oAuthConfig.EnableLogging,
                Protocol = oAuthConfig.Protocol,
                RedirectUri = oAuthConfig.RedirectUri,
                Scope = scope,
                AuthorizationOnly = true,
                SiteRealm = tenantId,
                IsDefault = true
            };
            authenticationInfo.Configuration["UsePkceWithAuthorizationCode"] = "false";
            // The LogInAs purpose and the select_account prompt parameter are added only when
            // PromptLogInAs is set; they make sign-in ask the user to choose an account.
            if (oAuthConfig.PromptLogInAs)
            {
                authenticationInfo.Configuration["AuthenticationPurpose"] = "LogInAs";
                authenticationInfo.Configuration["PromptLogInAsParameter"] = "prompt=select_account";
            }

            return authenticationInfo;
        }


        /// <summary>
        /// The basic plugin carries only its provider and display names and is explicitly not the
        /// default.
        /// </summary>
        public static AuthenticationInfo CreateBasicAuthenticationInfo()
        {
            AuthenticationInfo authenticationInfo = new AuthenticationInfo(BasicProviderName, BasicAuthenticationName)
            {
                IsDefault = false
            };
            return authenticationInfo;
        }

        /// <summary>
        /// Output is domain-qualified when a domain is known: ("P", "contoso.sharepoint.com", "r1")
        /// gives "P/contoso.sharepoint.com@r1", while a null or empty domain gives "P@r1".
        /// Invariant culture keeps the result independent of the thread culture.
        /// </summary>
        private static string GetFormattedPrincipal(string principalName, string domain, string siteRealm)
        {
            if (!string.IsNullOrEmpty(domain))
                return string.Format(CultureInfo.InvariantCulture, "{0}/{1}@{2}", principalName, domain, siteRealm);
            else
                return string.Format(CultureInfo.InvariantCulture, "{0}@{1}", principalName, siteRealm);
        }
    }
}
