/*
 * Builds FolderInfo from an object info carrier and its connector identity, with no request
 * parameter.
 */
using CyviRel.Extensibility.ExternalRepositories;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;

namespace Mfiles.SharePoint.Connector.Core.Factories
{
    public interface IFolderInfoFactory
    {
        FolderInfo CreateFolderInfo(IObjectInfoCarrier objectInfoCarrier, ConnectorIdentity identity);
    }
}
