/*
 * Obtains an access token paired with a refresh token, as a Tuple, from HTTP content and a token
 * endpoint address.
 */
using System;
using System.Net.Http;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.TokenHelper
{
    public interface ITokenCollector
    {
        Tuple<AccessToken, RefreshToken> GetAccessToken(HttpContent httpContent, string tokenEndpoint);
    }
}
