/*
 * Creates ConnectorIdentity values either from a repository Identity or from a SharePoint web URL.
 * The using alias fixes Identity to the extensibility type, so the name stays unambiguous.
 */
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Urls;
using CyviRel.Extensibility.ExternalRepositories;
using Identity = CyviRel.Extensibility.ExternalRepositories.Identity;

namespace Mfiles.SharePoint.Connector.Core.Factories
{
    public interface IConnectorIdentityFactory
    {
        ConnectorIdentity BuildConnectorIdentityFromIdentity(Identity identity);
        
        ConnectorIdentity BuildForWeb(SharePointUrl relativeUrl);
    }
}
