/*
 * Carries every OAuth2 setting in one object, and OAuth2Credentials copies every property from it.
 * The constructor groups related values into tuples (client, user credentials, response field
 * names, token header) to keep its parameter list short. All setters are private, so values are
 * fixed after construction.
 */
namespace Fenleno.RestDataProvider.Credentials
{
    public class OAuth2CredentialsSettings
    {
        /// <summary>
        /// Tuple element names only guide callers; values are read by position-named members, e.g.
        /// client.clientId becomes ClientId.
        /// </summary>
        public OAuth2CredentialsSettings(string authorizationEndpoint, string grantType, string scope,
            (string clientId, string clientSecret) client, (string userName, string password) credentials,
            (string accessTokenResponseField, string expiresResponseField, string refreshTokenResponseField) responseFields,
            (string accessTokenHeader, string accessTokenHeaderPrefix) accessTokenHeader,
            OAuth2Credentials.CredentialsLocation sendCredentialsAs, bool useRefreshTokens)
        {
            AuthorizationEndpoint = authorizationEndpoint;
            GrantType = grantType;
            Scope = scope;
            ClientId = client.clientId;
            ClientSecret = client.clientSecret;
            Username = credentials.userName;
            Password = credentials.password;
            AccessTokenResponseField = responseFields.accessTokenResponseField;
            ExpiresResponseField = responseFields.expiresResponseField;
            RefreshTokenResponseField = responseFields.refreshTokenResponseField;
            AccessTokenHeader = accessTokenHeader.accessTokenHeader;
            AccessTokenHeaderPrefix = accessTokenHeader.accessTokenHeaderPrefix;
            SendCredentialsAs = sendCredentialsAs;
            UseRefreshTokens = useRefreshTokens;
        }

        public string AuthorizationEndpoint { get; private set; }

        public string GrantType { get; private set; }

        public string Scope { get; private set; }

        public string ClientId { get; private set; }

        public string ClientSecret { get; private set; }

        public string Username { get; private set; }

        public string Password { get; private set; }

        /// <summary>
        /// These three hold JSON paths relative to the response root, which OAuth2Credentials
        /// prefixes with "$.".
        /// </summary>
        public string AccessTokenResponseField { get; private set; }

        public string ExpiresResponseField { get; private set; }

        public string RefreshTokenResponseField { get; private set; }

        public string AccessTokenHeader { get; private set; }

        public string AccessTokenHeaderPrefix { get; private set; }

        public OAuth2Credentials.CredentialsLocation SendCredentialsAs { get; private set; }

        /// <summary>
        /// Only the starting value; OAuth2Credentials can override it when tokens are loaded from
        /// storage.
        /// </summary>
        public bool UseRefreshTokens { get; private set; }
    }
}
