/*
 * Authenticates each outgoing Microsoft Graph request by asking the wrapped TokenCredential for a
 * token scoped to the request's own host, then setting that token as a bearer Authorization
 * header.
 */
using Microsoft.Graph;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Azure.Core;
using System.Threading;

namespace Mfiles.SharePoint.Connector.Online.ConnectorOperations.TokenHelper
{
    /// <summary>
    /// This provider adds an access token for the request's host to the Authorization header of the request
    /// </summary>
    public class CustomTokenCredentialAuthProvider : IAuthenticationProvider
    {
        private readonly TokenCredential _tokenCredential;
        public CustomTokenCredentialAuthProvider(TokenCredential tokenCredential)
        {
            _tokenCredential = tokenCredential ?? throw new ArgumentNullException(nameof(tokenCredential));
        }
        public async Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            var uri = request.RequestUri;
            var scopeDomain = uri.Scheme + "://" + uri.Host + "/.default";
            var scopes = new string[] { scopeDomain };
            var requestContext = new TokenRequestContext(scopes);

            AccessToken result;
            // The token source is never cancelled, so the request waits as long as the credential
            // takes.
            using (var cts = new CancellationTokenSource())
            {
                result = await _tokenCredential.GetTokenAsync(requestContext, cts.Token);
            }
            
            request.Headers.Authorization = new AuthenticationHeaderValue("bearer", result.Token);
        }

    }
}
