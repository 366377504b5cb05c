/*
 * Supplies access tokens for the authenticated principal and returns stored tokens as a string
 * dictionary. It accepts new authentication data, reporting through an out flag whether the
 * principal pool must be cleaned.
 */
using Mfiles.SharePoint.Connector.Core.Adaptors.Mfiles;
using System.Collections.Generic;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.TokenHelper
{
    public interface IAccessTokenCollector
    {
        string AuthenticatedPrincipalId { get; }

        string GetAccessToken();

        void UpdatePrincipalAuthorization(IAuthenticationDataAdaptor authenticationData, out bool forcePrincipalPoolCleaning);

        IDictionary<string, string> GetTokensFromStorage();
    }
}
