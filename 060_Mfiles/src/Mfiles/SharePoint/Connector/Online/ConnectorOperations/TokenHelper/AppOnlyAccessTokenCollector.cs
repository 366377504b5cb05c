using System;
using System.Collections.Generic;
using System.Web;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.TokenHelper;
using Azure.Core;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using Mfiles.SharePoint.Connector.Core.Adaptors.Mfiles;
using Mfiles.SharePoint.Connector.Core.Pools;
using System.Threading;

namespace Mfiles.SharePoint.Connector.Online.ConnectorOperations.TokenHelper
{
    /// <summary>
    /// Collects and handles Azure Access tokens
    /// </summary>
    public class AppOnlyAccessTokenCollector : IAccessTokenCollector
    {
        #region Fields
        private ITokenStorage _tokenStorage;
        #endregion

        #region Properties

        public string ClientId { get; }
        public bool IsAppOnlyClient => true;
        public bool HasStorageToVaultSyncSupported => false;
        public string AuthenticatedPrincipalId => _tokenStorage.AuthorizedPrincipalId;
        public string TenantId { get; }
        private TokenCredential ClientCredential { get; }
        private TokenRequestContext RequestContext { get; }

        #endregion

        /// <summary>
        /// Creates a collector that acquires app-only access tokens for the given domain.
        /// </summary>
        /// <param name="clientId">The id of the application.</param>
        /// <param name="clientCredential">The credential used to acquire tokens.</param>
        /// <param name="tokenStorage">The storage of the acquired tokens.</param>
        /// <param name="domain">The domain the tokens are requested for.</param>
        /// <param name="tenantId">The id of the tenant.</param>
        public AppOnlyAccessTokenCollector(string clientId, TokenCredential clientCredential, ITokenStorage tokenStorage, string domain, string tenantId)
        {
            ClientId = clientId ?? throw new ArgumentNullException(nameof(clientId));
            ClientCredential = clientCredential ?? throw new ArgumentNullException(nameof(clientCredential));
            TenantId = tenantId;
            _tokenStorage = tokenStorage ?? throw new ArgumentNullException(nameof(tokenStorage));
            var scopeDomain = "https://" + domain + "/.default";
            var scopes = new string[] { scopeDomain };
            RequestContext = new TokenRequestContext(scopes);
        }

        #region Methods
        /// <summary>
        /// App-only credentials have no stored user tokens to hand out.
        /// </summary>
        public IDictionary<string, string> GetTokensFromStorage() => throw new NotSupportedException();


        /// <summary>
        /// Refreshes the access token, consuming tenant wide token acquisition quota when the stored token is about to expire.
        /// </summary>
        /// <param name="authenticationData">Not used.</param>
        /// <param name="forcePrincipalPoolCleaning">Always set to false.</param>
        public void UpdatePrincipalAuthorization(IAuthenticationDataAdaptor authenticationData, out bool forcePrincipalPoolCleaning) {
            // Uses the same 10 minute margin as GetAccessToken, so quota is consumed exactly when
            // GetAccessToken is about to request a new token.
            if (_tokenStorage.IsAccessTokenExpired(TimeSpan.FromMinutes(10))) {
                Core.ConnectorOperations.Throttling.RateLimiterGlobalStorage.GetRateLimiter("__TENANT_WIDE__", TenantId)
                    .ConsumeServiceQuota(Core.ConnectorOperations.Throttling.Limits.Service.Unknown);
            }
            GetAccessToken();
            forcePrincipalPoolCleaning = false;
        }
        public string GetAccessToken() {
            if (!_tokenStorage.IsAccessTokenExpired(buffer: TimeSpan.FromMinutes(10))) {
                return _tokenStorage.AccessTokenRaw;
            }
            // Blocks synchronously; CancellationToken.None means the call cannot be cancelled.
            var accessToken = ClientCredential.GetToken(RequestContext, CancellationToken.None);

            // Stores the new token, so later calls within the validity window return it without
            // another request.
            _tokenStorage.UpdateTokens(new Core.ConnectorOperations.TokenHelper.AccessToken(accessToken.Token), null, "ClientCertificateCredential", true, null);
            return _tokenStorage.AccessTokenRaw;
        }

        #endregion
    }
}
