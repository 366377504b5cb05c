/*
 * Keeps raw access and refresh tokens and the authorized principal ID. It lists tokens as a string
 * dictionary, updates or removes them, and answers expiry and authorization-code redemption
 * checks.
 */
using System;
using System.Collections.Generic;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.TokenHelper
{
    public interface ITokenStorage
    {
        string AccessTokenRaw { get; }

        string RefreshTokenRaw { get; }
        string AuthorizedPrincipalId { get; }

        IDictionary<string, string> GetTokens();
        /// <summary>
        /// redeemedAuthorizationCode defaults to null when omitted. The bool result reports whether
        /// an update happened, and enforceUpdate is passed alongside.
        /// </summary>
        bool UpdateTokens(IDecodedJWTToken accessToken, RefreshToken refreshToken,
                                                string authenticationProvider, bool enforceUpdate, string redeemedAuthorizationCode = null);

        void RemoveTokens();

        /// <summary>
        /// The TimeSpan buffer is supplied by the caller on each check rather than held in the
        /// storage.
        /// </summary>
        bool IsAccessTokenExpired(TimeSpan buffer);
        bool HasAuthorizationCodeRedeemed(string authorizationCode);
    }
}
