/*
 * Builds SharePoint Online client contexts that are authorized with bearer tokens from an
 * IAccessTokenCollector. The tenant, client id, app-only flag and storage-sync flag come from the
 * collector cast to ICollectorInformation. The optional properties fall back to false or null when
 * the cast fails. Each request fetches the token as it is sent, so a reauthorization after Build
 * still reaches later requests.
 */
using System.Collections.Generic;
using Microsoft.SharePoint.Client;
using Mfiles.SharePoint.Connector.Core.Adaptors.Mfiles;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling;
using Mfiles.SharePoint.Connector.Core.Pools;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.TokenHelper;
using Mfiles.SharePoint.Connector.Online.HelperClasses;

namespace Mfiles.SharePoint.Connector.Online.ConnectorOperations
{
    internal class ClientContextBuilderWithTokenAuthorization : IClientContextBuilder<ClientContextWithThrottlingSupport>
    {
        private IAccessTokenCollector _accessTokenCollector;
        private string _siteUrl;
        private readonly string tenantId;

        #region Properties from IClientContextBuilder interface

        /// <summary>
        /// False when the collector does not implement ICollectorInformation.
        /// </summary>
        public bool HasStorageToVaultSyncSupported => (_accessTokenCollector as ICollectorInformation)?.HasStorageToVaultSyncSupported ?? false;

        #endregion

        public ClientContextBuilderWithTokenAuthorization(string siteUrl, IAccessTokenCollector accessTokenCollector)
        {
            _accessTokenCollector = accessTokenCollector;
            _siteUrl = siteUrl;
            // The constructor casts without a null check, so the collector must implement
            // ICollectorInformation here. Otherwise reading TenantId throws a
            // NullReferenceException.
            this.tenantId = (_accessTokenCollector as ICollectorInformation).TenantId;
        }


        #region Methods from IClientContextBuilder interface

        public void UpdatePrincipalAuthorization(IAuthenticationDataAdaptor authenticationData, out bool forcePrincipalPoolCleaning)
        {
            // The collector alone decides whether the principal pools must be cleaned.
            _accessTokenCollector.UpdatePrincipalAuthorization(authenticationData, out forcePrincipalPoolCleaning);
        }

        public ClientContextBuilderInformation GetClientContextBuilderInformation()
        {
            return new ClientContextBuilderInformation()
            {
                IsApplicationPrincipal = (_accessTokenCollector as ICollectorInformation)?.IsAppOnlyClient ?? false,
                ClientId = (_accessTokenCollector as ICollectorInformation)?.ClientId
            };
        }

        /// <returns>Token values and refresh tokens saved in storage.</returns>
        public IDictionary<string, string> GetAuthenticationDataFromStorage()
        {
            // Whatever the collector keeps in storage is returned unchanged.
            return _accessTokenCollector.GetTokensFromStorage();
        }

        /// <summary>
        /// Builds a new client context.
        /// </summary>
        /// <returns>New client context</returns>
        public ClientContextWithThrottlingSupport Build()
        {
            ClientContextWithThrottlingSupport clientContext = null;
            try
            {
                // The rate limiter is keyed by the collector's authenticated principal id together
                // with the tenant.
                var rateLimiter = RateLimiterGlobalStorage.GetRateLimiter(this._accessTokenCollector.AuthenticatedPrincipalId, this.tenantId);

                clientContext = new ClientContextWithThrottlingSupport(_siteUrl, rateLimiter);

                // Anonymous mode stops CSOM from attaching its own credentials, and with form
                // digest handling off it does not fetch a digest. The Authorization header added
                // below is the only authentication.
                clientContext.AuthenticationMode = ClientAuthenticationMode.Anonymous;
                clientContext.FormDigestHandlingEnabled = false;

                // Add authentication header.
                // Token may be changed between theses two methods, when user has reauthorized.
                clientContext.ExecutingWebRequest += (oSender, webRequestEventArgs) =>
                {
                    // The token is read on every request, not once at build time, so a token
                    // renewed after Build is used.
                    webRequestEventArgs.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer " + _accessTokenCollector.GetAccessToken();
                };

                // The Authorization handler is registered before the user-agent handler.
                clientContext.ExecutingWebRequest += ClientContextBuilderHelper.InsertUserAgentInfo;

                // This call comes after both handlers are registered, so any request it sends
                // already carries the bearer token.
                ClientContextBuilderHelper.StoreBasicSiteAndCurrentUserInfoToClientContext(clientContext);

                return clientContext;
            }
            catch (System.Exception)
            {
                // A failed build disposes the partly created context and rethrows the original
                // exception.
                clientContext?.Dispose();
                throw;
            }
        }

        #endregion
    }
}
