using System;
using System.Collections.Generic;
using System.Security.Claims;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.Logging;
using Newtonsoft.Json;
using Mfiles.SharePoint.Connector.Core.HelperClasses;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.TokenHelper
{
    /// <summary>
    /// Store tokens and principal authentication information.
    /// </summary>
    /// <remarks>This class not thread-safe, takes responsibility to lock access to this instance from outside the class.</remarks>
    public class TokenStorage : ITokenStorage
    {
        #region Constants
        /// <summary>
        /// Azure AD IDP URN
        /// </summary>
        private const string MicrosoftOnlineIdentityProvider = "urn:federation:microsoftonline";
        #endregion

        /// <summary>
        /// The access token
        /// </summary>
        private IDecodedJWTToken _accessToken;

        /// <summary>
        /// The refresh token
        /// </summary>
        private RefreshToken _refreshToken;

        /// <summary>
        /// The redeemed authorization code.
        /// </summary>
        private string redeemedAuthorizationCode;

        /// <summary>
        /// Authorization provider that was used to generate principal authorization
        /// e.g. Microsoft Online, Azure AD, OAuth.
        /// </summary>
        private string _authorizationProvider;

        /// <summary>
        /// ClientId or ApplicationId in app only cases.
        /// </summary>
        private string _clientId;

        /// <summary>
        /// Realm/tenant identifier (tid-claim in access token, from GUID found from redeem token response)
        /// e.g. a tenant domain name or a tenant GUID.
        /// </summary>
        private string _siteRealm;

        /// <summary>
        /// Is this compatible collector capable of collecting access token only so that
        /// if present, also <code>null</code> refresh token value will be allowed.
        /// </summary>
        private bool _allowNullAsRefreshToken;
        #region Public Properties
        /// <summary>
        /// Raw data of access token.
        /// </summary>
        public string AccessTokenRaw
        {
            get
            {
                // Reads under the same lock that UpdateTokens and RemoveTokens take, so a caller
                // never sees a token taken from a half-applied update.
                lock (sync)
                {
                    return _accessToken?.Data;
                }
            }
        }
        /// <summary>
        /// Raw data of refresh token.
        /// </summary>
        public string RefreshTokenRaw
        {
            get
            {
                lock (sync)
                {
                    return _refreshToken?.Data;
                }
            }
        }

        /// <summary>
        /// Determines current authenticated M-Files principal.
        /// </summary>
        public string AuthorizedPrincipalId { get; private set; }
        #endregion

        /// <summary>
        /// Locking object, maintains system health
        /// </summary>
        private object sync = new object();

        /// <summary>
        /// The constructor.
        /// </summary>
        /// <param name="siteRealm">Site realm/identifier.</param>
        /// <param name="clientId">Client id or application id if available.</param>
        /// <param name="allowNullAsRefreshToken">allow null to be identified as refresh token.</param>
        public TokenStorage(string siteRealm, string clientId, bool allowNullAsRefreshToken = false)
        {
            // Both values feed the claim checks in GetAuthorizedUserIdFromToken (issuer realm,
            // appid, actor). An empty value would make every later token fail validation, so
            // construction refuses it.
            if (string.IsNullOrEmpty(siteRealm) || string.IsNullOrEmpty(clientId))
            {
                throw new ArgumentNullException();
            }

            _siteRealm = siteRealm;
            _clientId = clientId;
            // When false, UpdateTokens rejects any input without refresh token data. When true, a
            // null refresh token is accepted and simply never marks a refresh token change.
            _allowNullAsRefreshToken = allowNullAsRefreshToken;
        }

        /// <summary>
        /// Removes the tokens from memory. After this, it is necessary to attempt to authenticate
        /// using new refresh token.
        /// </summary>
        public void RemoveTokens()
        {
            // Clears the principal and provider as well. The next UpdateTokens then sees a
            // principal change and must be given an authentication provider.
            // redeemedAuthorizationCode is kept, so a code redeemed before removal still counts as
            // redeemed.
            lock (sync)
            {
                _accessToken = null;
                _refreshToken = null;
                _authorizationProvider = null;
                AuthorizedPrincipalId = null;
            }

            MfLog.Trace("Tokens removed");
        }

        /// <summary>
        /// Update tokens and authorization information if necessary.
        /// Implementation must perform update if <code>force</code> is <code>true</code>,
        /// even if data has not changed in input parameters.
        /// <code>authenticationProvider</code> must have value at least under two circumstances,
        /// if param or implementation derived authorization changes.
        /// </summary>
        /// <param name="accessToken">Access token information as raw string value and decoded if available.</param>
        /// <param name="refreshToken">Refresh token, possibly with issued date.</param>
        /// <param name="authenticationProvider">String value to identify managed identity or user-based authentication provider.</param>
        /// <param name="enforceUpdate">Flag for force update even if optional parameter values has not changed.</param>
        /// <param name="redeemedAuthorizationCode">Authorization code that has been redeemed and must not reappear.</param>
        /// <returns><code>True</code> if storage was updated, <code>False</code> if not.</returns>
        /// <exception cref="AuthenticationFailedException"></exception>
        public bool UpdateTokens(IDecodedJWTToken accessToken, RefreshToken refreshToken, string authenticationProvider, bool enforceUpdate, string redeemedAuthorizationCode = null)
        {
            // Rejects a missing or empty access token before anything is decoded or compared, so
            // storage is left unchanged.
            if (string.IsNullOrEmpty(accessToken?.Data))
            {
                throw new AuthenticationFailedException(nameof(accessToken));
            }

            if (false == _allowNullAsRefreshToken) // when accessToken mode is disabled, refreshToken is required.
            {
                if (string.IsNullOrEmpty(refreshToken?.Data))
                {
                    throw new AuthenticationFailedException(nameof(refreshToken));
                }
            }

            // Access token always contains a full decoded token, since principal ID retrieval from token is needed.
            accessToken.Decode();
            bool hasAccessTokenChanged = false;
            bool hasRefreshTokenChanged = false;
            bool hasAuthorizationChanged = false;

            // Claims are read outside the lock. If this throws, nothing is stored. When no
            // provider is passed, the stored provider is used, which lets refreshes without a
            // provider validate the same way as the original sign-in.
            string authorizedPrincipalId = GetAuthorizedUserIdFromToken(accessToken, authenticationProvider ?? _authorizationProvider, _siteRealm, _clientId);

            lock (sync)
            {
                // Monitor locks are re-entrant, so calling RemoveTokens while holding sync is
                // allowed. Clearing first makes the stored principal null, so the comparison below
                // always reports a change and the new tokens replace the old ones regardless of
                // their times.
                if (false == string.IsNullOrEmpty(redeemedAuthorizationCode))
                {
                    // Just started from beginning, removing tokens.
                    RemoveTokens();

                    // Assign the redeemed authorization code.
                    this.redeemedAuthorizationCode = redeemedAuthorizationCode;
                }

                // Any difference counts as a change, including going from null after removal to a
                // real principal.
                if (0 != string.Compare(authorizedPrincipalId, this.AuthorizedPrincipalId))
                {
                    // Principal ID changed and must be updated.
                    hasAuthorizationChanged = true;
                }

                // Changes after this point includes comparison to principal ID.
                if (true == (enforceUpdate | hasAuthorizationChanged) && string.IsNullOrEmpty(authenticationProvider))
                {
                    // A forced update or a changed principal stores the provider next to the
                    // principal, so it must be present. Throwing here leaves the previous tokens
                    // in place unless RemoveTokens already ran above.
                    throw new AuthenticationFailedException(nameof(authenticationProvider));
                }

                // Without force or a principal change, an access token is only taken when it
                // expires later than the stored one. A token valid until 12:00 does not replace
                // one valid until 12:30.
                if (true == (enforceUpdate | hasAuthorizationChanged | (accessToken.ExpirationTime > (_accessToken?.ExpirationTime ?? DateTime.MinValue))))
                {
                    hasAccessTokenChanged = true;
                }
                
                // An absent refresh token never marks a change. A forced or principal-changing
                // update below still stores it, which may store null.
                if (false == string.IsNullOrEmpty(refreshToken?.Data))
                {
                    // Same newer-wins rule on issue time. A refresh token carrying
                    // DateTime.MinValue never replaces a stored one unless forced or the principal
                    // changed.
                    if (true == (enforceUpdate | hasAuthorizationChanged | (refreshToken.IssuredTime > (_refreshToken?.IssuredTime ?? DateTime.MinValue))))
                    {
                        hasRefreshTokenChanged = true;
                    }
                }

                if (enforceUpdate || hasAuthorizationChanged || hasAccessTokenChanged)
                {
                    _accessToken = accessToken;
                    MfLog.Trace("Updated access token to " + (LoggingHelper.PrepareAccessToken(accessToken?.Data) ?? "Null"));
                }
                if (enforceUpdate || hasAuthorizationChanged || hasRefreshTokenChanged)
                {
                    _refreshToken = refreshToken;
                    MfLog.Trace("Updated refresh token to " + (LoggingHelper.PrepareRefreshToken(refreshToken) ?? "Null"));
                }
                if (hasAuthorizationChanged)
                {
                    AuthorizedPrincipalId = authorizedPrincipalId;
                    _authorizationProvider = authenticationProvider;
                    MfLog.Trace("Authorized user changed to " + authorizedPrincipalId);
                }

                // Reports only whether the principal changed, not whether tokens were replaced.
                // Callers use it to decide on principal pool cleaning.
                return hasAuthorizationChanged;
            }            
        }

        /// <summary>
        /// Return tokens in standard format.
        /// </summary>
        /// <returns></returns>
        public IDictionary<string, string> GetTokens()
        {
            // The refresh token is written as JSON of the whole object so its issue time survives
            // the round trip. UserAccessTokenCollector deserializes this same format when the
            // vault sends it back.
            Dictionary<string, string> tokens = new Dictionary<string, string>();
            if (false == string.IsNullOrEmpty(_accessToken?.Data))
            {
                tokens.Add("Token", _accessToken.Data);
            }

            if (false == string.IsNullOrEmpty(_refreshToken?.Data))
            {
                string refreshToken = JsonConvert.SerializeObject(_refreshToken);
                tokens.Add("RefreshToken", refreshToken);
            }

            return tokens;
        }

        /// <summary>
        /// Builds a authorized user ID string from token. Return is an empty string if cannot determine.
        /// </summary>
        /// <param name="token">Token to interpret.</param>
        /// <param name="authenticationProvider">Authentication provider to use for claims interpretation.</param>
        /// <param name="siteRealm">Resource/site realm.</param>
        /// <param name="clientId">Client ID value</param>
        /// <returns>Split authentication ID as "type|identifier".</returns>
        private static string GetAuthorizedUserIdFromToken(IDecodedJWTToken token, string authenticationProvider, string siteRealm, string clientId)
        {
            string tokenId = null;

            // Provider names are compared exactly. Any other value, including null, leaves tokenId
            // null and ends in the exception below.
            if ("Azure AD OAuth" == authenticationProvider)
            {
                string siteId = null;
                string tokenIssuer = null;
                string tokenClientId = null;
                foreach (var item in token.Claims)
                {
                    switch (item.Type)
                    {
                        case "oid": siteId = item.Value; break;
                        case "iss": tokenIssuer = item.Value; break;
                        case "appid": tokenClientId = item.Value; break;
                    }
                }

                // The issuer must name exactly this realm with the trailing slash. The claim is
                // compared with the lowercased client id, so the configured id may be any case but
                // the claim must be lowercase.
                if (tokenIssuer == "https://sts.windows.net/" + siteRealm + "/" &&
                    tokenClientId == clientId.ToLowerInvariant())
                {
                    tokenId = "user|" + siteId;
                }
            }
            else if ("SharePoint OAuth" == authenticationProvider)
            {
                string siteId = null;
                string identityProvider = null;
                string actorClientId = null;
                foreach (var item in token.Claims)
                {
                    switch (item.Type)
                    {
                        case "nameid": siteId = item.Value; break;
                        case "identityprovider": identityProvider = item.Value; break;
                        case "actor": actorClientId = item.Value; break;
                    }
                }
                // Only tokens from the fixed identity provider and issued for this client as actor
                // are accepted.
                if (identityProvider == MicrosoftOnlineIdentityProvider &&
                    actorClientId == clientId.ToLowerInvariant())
                {
                    tokenId = "user|" + siteId;
                }
            }
            else if ("ClientCertificateCredential" == authenticationProvider)
            {
                string tokenClientId = null;

                foreach (var item in token.Claims)
                {
                    if (item.Type == "appid")
                    {
                        tokenClientId = item.Value;
                    }
                }

                // A token for another application throws ApplicationException rather than
                // AuthenticationFailedException, so handlers catching only the latter do not catch
                // it.
                if (tokenClientId == clientId.ToLowerInvariant())
                {
                    tokenId = "app|" + clientId.ToLowerInvariant();
                }
                else
                {
                    throw new ApplicationException("Please restart the vault and try again. If the problem continues, contact M-Files support.");
                }
            }

            // Security check
            if (string.IsNullOrEmpty(tokenId))
            {
                // Every path that could not bind the token to this realm and client ends here, so
                // a stored token always has a principal ID.
                throw new AuthenticationFailedException("The access token is invalid.");
            }

            return tokenId;
        }

        /// <summary>
        /// Return boolean value whether access token expires within the given buffer e.g. to handle clock skew and temporary connector/SharePoint access token mismatch issues
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public bool IsAccessTokenExpired(TimeSpan buffer)
        {
            if (_accessToken == null)
            {
                return true;
            }

            // Example: expiry 12:05, now 12:00, buffer 10 minutes gives 5 minutes, which is below
            // the buffer, so the token counts as expired. The comparison is against UTC now.
            return (_accessToken.ExpirationTime - DateTime.UtcNow < buffer);
        }

        /// <summary>
        /// Return boolean value if authorization has already been redeemed.
        /// </summary>
        /// <param name="authorizationCode"></param>
        /// <returns></returns>
        public bool HasAuthorizationCodeRedeemed(string authorizationCode)
        {
            // Plain equality. A null argument while nothing has been redeemed returns true.
            return this.redeemedAuthorizationCode == authorizationCode;

        }
    }
}
