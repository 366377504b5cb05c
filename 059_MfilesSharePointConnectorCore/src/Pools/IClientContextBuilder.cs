/*
 * Builds client contexts of a reference type, TClientContext. It also repeats
 * IAccessTokenCollector's pattern: reading authentication data from storage, and accepting new
 * data with an out flag that reports whether the principal pool must be cleaned.
 */
using Mfiles.SharePoint.Connector.Core.Adaptors.Mfiles;
using System.Collections.Generic;

namespace Mfiles.SharePoint.Connector.Core.Pools
{
    public interface IClientContextBuilder<TClientContext> where TClientContext : class
    {
        TClientContext Build();

        bool HasStorageToVaultSyncSupported { get; }

        IDictionary<string, string> GetAuthenticationDataFromStorage();

        void UpdatePrincipalAuthorization(IAuthenticationDataAdaptor authenticationData, out bool forcePrincipalPoolCleaning);

        ClientContextBuilderInformation GetClientContextBuilderInformation();
    }
}
