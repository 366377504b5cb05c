/*
 * Builds an Okta SDK client from the plug-in configuration, and the synchronization methods create
 * a new one for each request. It authorizes with a private key and asks only for read scopes on
 * users and groups. A missing tenant, client id or key setting becomes an empty string.
 */
using CyviRel.SynchronizationProviders;
using Okta.Sdk;
using Okta.Sdk.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.Synchronization.Okta
{
    ///<summary>
    /// Okta client factory class
    ///</summary>
    public static class OktaClientHelper
    {
        /// <summary>
        /// Get configured Okta client
        /// </summary>
        /// <param name="pluginConfiguration">Plug-in configuration</param>
        /// <returns>OktaClient</returns>
        public static OktaClient GetClient(ISynchronizationStringDictionary pluginConfiguration)
        {
            string oktaOrgUrl = pluginConfiguration.Contains("OktaTenant") ? pluginConfiguration["OktaTenant"] : "";
            string oktaClientId = pluginConfiguration.Contains("OktaClientId") ? pluginConfiguration["OktaClientId"] : "";
            string oktaPrivateKey = pluginConfiguration.Contains("OktaPrivateKey") ? pluginConfiguration["OktaPrivateKey"] : "";

            // Create an ApiClient instance
            return new OktaClient(new OktaClientConfiguration()
            {
                OktaDomain = oktaOrgUrl,
                AuthorizationMode = AuthorizationMode.PrivateKey,
                ClientId = oktaClientId,
                Scopes = new List<string>()
                    {
                        "okta.users.read", "okta.groups.read"
                    },
                PrivateKey = new JsonWebKeyConfiguration(oktaPrivateKey)
            });
        }
    }
}
