/*
 * Bundles a SharePoint file adaptor with its connector identity, version identity, version data
 * and info, and parent folder display name; ObjectDeleter uses File and ObjectVersionIdentity.
 */
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using CyviRel.Extensibility.ExternalRepositories;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations
{
    public interface IConnectorFile
    {        
        ConnectorIdentity ConnectorIdentity { get; }
        IFileAdaptor File { get; }
        ObjectVersionData ObjectVersionData { get; }
        ObjectVersionIdentity ObjectVersionIdentity { get; }
        ObjectVersionInfo ObjectVersionInfo { get; }
        string ParentFolderDisplayName { get; }
    }
}
