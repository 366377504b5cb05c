/*
 * Builds connector identities tied to one root part that is fixed at construction. It either
 * converts a repository identity, or, for a web URL, passes the same URL for both URL arguments
 * and marks the identity as a folder.
 */
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Urls;

namespace Mfiles.SharePoint.Connector.Core.Factories
{
    public class ConnectorIdentityFactory : IConnectorIdentityFactory
    {
        private string _rootPart;

        public ConnectorIdentityFactory(string rootPart)
        {
            _rootPart = rootPart;
        }

        public ConnectorIdentity BuildConnectorIdentityFromIdentity(CyviRel.Extensibility.ExternalRepositories.Identity identity)
            => ConnectorOperations.IdentityConversion.ToConnectorIdentity(identity, _rootPart);

        public ConnectorIdentity BuildForWeb(SharePointUrl sharePointUrl)
            => new ConnectorIdentity(_rootPart, sharePointUrl, sharePointUrl, ItemType.Folder);
    }
}
