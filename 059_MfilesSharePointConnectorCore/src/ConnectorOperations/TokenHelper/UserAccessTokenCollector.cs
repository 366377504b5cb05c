using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Claims;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using Mfiles.SharePoint.Connector.Core.Adaptors.Mfiles;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling;
using CyviRel.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Mfiles.SharePoint.Connector.Core.HelperClasses;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.TokenHelper
{

    /// <summary>
    /// Collects and refreshes user access tokens.
    /// </summary>
    public class UserAccessTokenCollector : IAccessTokenCollector, ICollectorInformation
    {
        /// <summary>
        /// Configuration dictionary for CCA classes.
        /// </summary>
        private Dictionary<string, string> _configurationDictionary;

        /// <summary>
        /// Token storage.
        /// </summary>
        private readonly ITokenStorage _tokenStorage;

        /// <summary>
        /// Token collector.
        /// </summary>
        private readonly ITokenCollector _tokenCollector;
                
        /// <summary>
        /// Token endpoint.
        /// </summary>
        private readonly string _tokenEndpoint;

        /// <summary>
        /// ClientId or ApplicationId in app only cases.
        /// </summary>
        public string ClientId
        {
            get
            {
                // Throws KeyNotFoundException when the configuration has no client_id entry.
                return _configurationDictionary["client_id"];
            }
        }

        /// <summary>
        /// Default value.
        /// </summary>
        public bool IsAppOnlyClient
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Default value.
        /// </summary>
        public bool HasStorageToVaultSyncSupported
        {
            get
            {
                return !this.IsAppOnlyClient;
            }
        }

        /// <summary>
        /// Func AuthenticatedPrincipalId that implement IAccessTokenCollector.
        /// </summary>
        public string AuthenticatedPrincipalId
        {
            get
            {
                return _tokenStorage.AuthorizedPrincipalId;
            }
        }

        /// <summary>
        /// Tenant ID, resolved upon init.
        /// </summary>
        public string TenantId { get; }

        /// <summary>
        /// The constructor.
        /// </summary>
        /// <param name="tokenCollector">The token collector.</param>
        /// <param name="tokenStorage">The token storage.</param>
        /// <param name="configurationDictionary">The configuration dictionary</param>
        public UserAccessTokenCollector(
            ITokenCollector tokenCollector,
            ITokenStorage tokenStorage,
            Dictionary<string, string> configurationDictionary)
        {
            _tokenCollector = tokenCollector ?? throw new ArgumentNullException("tokenCollector");
            _configurationDictionary = configurationDictionary ?? throw new ArgumentNullException("configurationDictionary");

            // The endpoint is taken out of the dictionary because every remaining entry is copied
            // into each token request body.
            _tokenEndpoint = _configurationDictionary["TokenEndpoint"];
            _configurationDictionary.Remove("TokenEndpoint");
            _tokenStorage = tokenStorage ?? throw new ArgumentNullException("tokenStorage");

            Uri endpointUri = new Uri(_tokenEndpoint, UriKind.Absolute);
            TenantId = endpointUri.Segments[1].Trim(new char[] { '/' });
            MfLog.Debug("Resolved tenant id: " + TenantId);
        }

        /// <summary>
        /// Func GetTokensFromStorage that implement IAccessTokenCollector.
        /// </summary>
        public IDictionary<string, string> GetTokensFromStorage()
        {
            return _tokenStorage.GetTokens();
        }

        /// <summary>
        /// Func UpdatePrincipalAuthorization that implement IAccessTokenCollector.
        /// </summary>
        /// <param name="authenticationData">SharePoint Adaptor data</param>
        /// <param name="forcePrincipalPoolCleaning">Store updated principal to pool.</param>
        public void UpdatePrincipalAuthorization(IAuthenticationDataAdaptor authenticationData, out bool forcePrincipalPoolCleaning)
        {
            // Initial value.
            forcePrincipalPoolCleaning = false;
            bool hasAuthorizationChanged = false;

            // Branch order sets precedence: removal, then an authorization code, then a
            // vault-supplied access token, then a refresh token only.
            if (authenticationData == null)
            {
                // Authorization removal.
                _tokenStorage.RemoveTokens();
                hasAuthorizationChanged = true;
            }
            else if (false == string.IsNullOrEmpty(authenticationData.AuthorizationCode))
            {
                // We have a authorization code, maybe?
                if (false == _tokenStorage.HasAuthorizationCodeRedeemed(authenticationData.AuthorizationCode))
                {
                    // Authorization code (not redeemed yet).
                    // Use principal ID to generate tenant_id route for throttling
                    RateLimiterGlobalStorage.GetRateLimiter("__TENANT_WIDE__", TenantId)
                        .ConsumeServiceQuota(Limits.Service.Unknown);
                    hasAuthorizationChanged = RedeemAuthorizationCode(
                        authenticationData.AuthorizationCode, null, authenticationData.AuthenticationProvider);
                }
            }
            // Did vault send a access token?
            else if (!string.IsNullOrEmpty(authenticationData.AccessToken))
            {
                RefreshToken refreshToken = null;
                if (false == string.IsNullOrEmpty(authenticationData.RefreshToken))
                {
                    // The error handler swallows parse failures. A value that is not this JSON
                    // format is then kept as a raw refresh token with DateTime.MinValue, which
                    // never wins the newer-than check in storage.
                    JsonSerializerSettings serializerSettings = new JsonSerializerSettings
                    {
                        Error = (sender, args) =>
                        {
                            args.ErrorContext.Handled = true;
                        }
                    };
                    refreshToken = JsonConvert.DeserializeObject<RefreshToken>(authenticationData.RefreshToken, serializerSettings);
                    if (refreshToken == null)
                    {
                        MfLog.Warn("Refresh token deserialization failed (1)");
                        refreshToken = new RefreshToken(authenticationData.RefreshToken, DateTime.MinValue);
                    }
                }

                // Save data.
                hasAuthorizationChanged = _tokenStorage.UpdateTokens(
                    new AccessToken(authenticationData.AccessToken),
                        refreshToken, authenticationData.AuthenticationProvider, 
                        false);
            }
            // Refresh token available?
            else if (!string.IsNullOrEmpty(authenticationData.RefreshToken))
            {
                JsonSerializerSettings serializerSettings = new JsonSerializerSettings
                {
                    Error = (sender, args) =>
                    {
                        args.ErrorContext.Handled = true;
                    }
                };
                RefreshToken refreshToken = JsonConvert.DeserializeObject<RefreshToken>(authenticationData.RefreshToken, serializerSettings);
                if (refreshToken == null)
                {
                    MfLog.Warn("Refresh token deserialization failed (2)");
                    refreshToken = new RefreshToken(authenticationData.RefreshToken, DateTime.MinValue);
                }


                // Append quota eaten only when the access token has to be acquired
                RateLimiterGlobalStorage.GetRateLimiter("__TENANT_WIDE__", TenantId)
                        .ConsumeServiceQuota(Limits.Service.Unknown);

                // Acquire access token.
                hasAuthorizationChanged = this.GetAccessToken(refreshToken.Data, authenticationData.AuthenticationProvider);
            }
            else
            {
                // Unsupported message, M-Files is sending data in wrong format.
                throw new AuthenticationFailedException();
            }

            // Assigned only at the end, so any exception above leaves the out value false.
            forcePrincipalPoolCleaning = hasAuthorizationChanged;
        }

        #region Token helpers
        /// <summary>
        /// Use refresh token to acquire new access token.
        /// </summary>
        /// <param name="refreshToken">Refresh token to use.</param>
        /// <param name="authenticationProvider">Identifier for authentication provider (@see UpdateTokens for more information).</param>
        /// <returns>True if principal ID changed from the iteration before.</returns>
        private bool GetAccessToken(string refreshToken, string authenticationProvider)
        {
            FormUrlEncodedContent content = this.CreateRequestBodyWithRefreshToken(refreshToken);
            var tokens = _tokenCollector.GetAccessToken(content, _tokenEndpoint);
            // Not forced: a refreshed token replaces the stored one only if it expires later, or
            // if the principal changed.
            return _tokenStorage.UpdateTokens(tokens.Item1, tokens.Item2, authenticationProvider, false);
        }

        /// <summary>
        /// Method gets and checks access token from store.
        /// If it is near to expire ~10min, refresh token is used to get new access token
        /// </summary>
        public string GetAccessToken()
        {
            // The ten minute buffer renews the token before it runs out during a long operation.
            if (_tokenStorage.IsAccessTokenExpired(TimeSpan.FromMinutes(10)))
            {
                MfLog.Debug("Acquire new access token.");
                // A null provider makes storage validate with the provider stored at sign-in. With
                // no refresh token stored, this throws AuthenticationFailedException.
                this.GetAccessToken(_tokenStorage.RefreshTokenRaw, null);
            }

            return _tokenStorage.AccessTokenRaw;
        }

        /// <summary>
        /// Redeem authorization code.
        /// </summary>
        /// <param name="authorizationCode">Authorization code.</param>
        /// <param name="codeVerifier">Optional code verifier.</param>
        /// <param name="authenticationProvider">Authentication provider for correct token storage claim analysis.</param>
        /// <returns>True if principal ID changed from the iteration before.</returns>
        private bool RedeemAuthorizationCode(string authorizationCode, string codeVerifier, string authenticationProvider)
        {
            FormUrlEncodedContent content = this.CreateRequestBodyWithAuthorizationCode(authorizationCode, codeVerifier);
            var tokens = _tokenCollector.GetAccessToken(content, _tokenEndpoint);
            // Forced with the code passed along, so storage clears the old tokens, records the
            // code and takes the new principal.
            return _tokenStorage.UpdateTokens(tokens.Item1, tokens.Item2, authenticationProvider, true, authorizationCode);
        }

        /// <summary>
        /// Create an OAuth request with refresh token, which will redeem us a new access token.
        /// </summary>
        /// <param name="refreshToken"></param>
        /// <returns></returns>
        /// <exception cref="AuthenticationFailedException"></exception>
        private FormUrlEncodedContent CreateRequestBodyWithRefreshToken(string refreshToken)
        {
            if (string.IsNullOrEmpty(refreshToken))
            {
                throw new AuthenticationFailedException("The refresh token is unavailable.");
            }

            // The collection initializer uses Add, so a configuration key named grant_type or
            // refresh_token makes this throw ArgumentException.
            return new FormUrlEncodedContent(new Dictionary<string, string>(_configurationDictionary)
            {
                { "grant_type", "refresh_token" },
                { "refresh_token", refreshToken },
            });
        }

        /// <summary>
        /// Create an OAuth request with authorization code, which will redeem us a new access token.
        /// </summary>
        /// <param name="authorizationCode"></param>
        /// <param name="codeVerifier"></param>
        /// <returns></returns>
        /// <exception cref="AuthenticationFailedException"></exception>
        private FormUrlEncodedContent CreateRequestBodyWithAuthorizationCode(string authorizationCode, string codeVerifier)
        {
            if (string.IsNullOrEmpty(authorizationCode))
            {
                throw new AuthenticationFailedException("The authorization code is unavailable.");
            }

            var keyValues = new Dictionary<string, string>(this._configurationDictionary);
            // Add throws if the configuration already holds grant_type, code or code_verifier.
            keyValues.Add("grant_type", "authorization_code");
            keyValues.Add("code", authorizationCode);
            
            if (false == string.IsNullOrEmpty(codeVerifier))
            {
                keyValues.Add("code_verifier", codeVerifier);
            }

            return new FormUrlEncodedContent(keyValues);
        }
        #endregion
    }
}
