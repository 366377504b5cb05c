/*
 * Wraps an AuthenticationData instance and exposes its token, credential and provider entries as
 * read-only properties, checking at construction that the data is usable. Providers other than
 * "SharePoint Basic" must carry an authorization code or a refresh token. The basic provider must
 * carry a non-blank username and password. Failures surface as AuthenticationFailedException, so
 * any instance that exists has passed these checks.
 */
using System;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;

namespace Mfiles.SharePoint.Connector.Core.Adaptors.Mfiles
{
    internal class AuthenticationDataAdaptor : IAuthenticationDataAdaptor
    {
        private readonly AuthenticationData _authenticationData;

        public string AccessToken
        {
            get
            {
                // Optional entries are read with TryGetValue, so an absent "Token" key yields null
                // instead of failing; AuthorizationCode and RefreshToken follow the same pattern.
                if (_authenticationData.Data.TryGetValue("Token", out var accessToken))
                    return accessToken;
                else
                    return null;
            }
        }

        public string AuthorizationCode
        {
            get
            {
                if (_authenticationData.Data.TryGetValue("AuthorizationToken", out var authorizationCode))
                    return authorizationCode;
                else
                    return null;
            }
        }

        public string AuthenticationProvider => _authenticationData.AuthenticationProvider;

        public string Password => _authenticationData.Data["password"];

        public string RefreshToken
        { 
            get
            {
                if (_authenticationData.Data.TryGetValue("RefreshToken", out var refreshToken))
                    return refreshToken;
                else
                    return null;
            }
        }

        public string Username => _authenticationData.Data["username"];

        public AuthenticationProperties Properties => _authenticationData.Data;

        public AuthenticationDataAdaptor(AuthenticationData authenticationData)
        {
            _authenticationData = authenticationData ?? throw new ArgumentNullException(nameof(authenticationData));
            // The provider match is an exact, case-sensitive string comparison; any other provider
            // value, including null, takes the token-based path.
            var isBasicAuthentication = authenticationData.AuthenticationProvider == "SharePoint Basic";

            // Blank and whitespace-only values count as missing. Example: a non-basic provider
            // whose data holds only "Token" still throws, because the access token is not part of
            // this check.
            if (!isBasicAuthentication && string.IsNullOrWhiteSpace(AuthorizationCode) && string.IsNullOrWhiteSpace(RefreshToken))
                throw new AuthenticationFailedException("The given authentication data is invalid. It contains neither an authorization code nor a refresh token.");

            if (isBasicAuthentication)
            {
                if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
                    throw new AuthenticationFailedException("The given authentication data is invalid. The username or password is missing.");
            }
        }
    }
}
