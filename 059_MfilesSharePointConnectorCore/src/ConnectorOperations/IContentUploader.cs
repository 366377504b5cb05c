/*
 * Two upload paths into a parent folder. Only the big-file path takes the file size and an
 * IConnectorFile alongside the content, identity and client; the small-file path needs neither.
 */
using Mfiles.SharePoint.Connector.Core.Adaptors.Other;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using CyviRel.Extensibility.ExternalRepositories;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations
{
    public interface IContentUploader
    {
        void UploadBigFile(ConnectorIdentity objectId, IStreamWrapper content, IFolderAdaptor parentFolderAdaptor, long fileSize, IConnectorFile connectorFile, IClientAdaptor client);

        void UploadSmallFile(ConnectorIdentity objectId, IStreamWrapper content, IFolderAdaptor parentFolderAdaptor, IClientAdaptor client);
    }
}
