/*
 * Writes authentication properties for a login name to the vault and reads authentication data
 * back; both calls report success as a bool. Retrieval hands its data through an out parameter.
 * The data store can be replaced, and IsInvalid exposes a validity flag.
 */
using Mfiles.SharePoint.Connector.Core.Adaptors.Mfiles;
using CyviRel.Extensibility.ExternalRepositories;
using System.Collections.Generic;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.TokenHelper
{
    public interface IAuthenticationDataUpdater
    {
        bool IsInvalid { get; }

        bool UpdateAuthenticationDataToVault(string loginname, IDictionary<string, string> properties);

        bool RetrieveAuthenticationDataFromVault(out IAuthenticationDataAdaptor authenticationData);

        void UpdateAuthenticationDataStore(IAuthenticationDataStore authenticationDataStore);
    }
}
