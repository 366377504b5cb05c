/*
 * Builds an IConnectorFile from a SharePoint file adaptor, its connector identity, the parent's
 * display name and an ObjectVersionDataRequest.
 */
using CyviRel.Extensibility.ExternalRepositories;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;

namespace Mfiles.SharePoint.Connector.Core.Factories
{
    public interface IConnectorFileFactory
    {
        IConnectorFile CreateConnectorFile(IFileAdaptor fileAdaptor, ConnectorIdentity identity, string parentDisplayName, ObjectVersionDataRequest request);
    }
}
