/*
 * Converts an info carrier and its connector identity into object version info, with one file
 * entry for each attached file. The version identity is keyed by the item's last-modified time,
 * and every file is created against that same identity, so the file entries belong to exactly that
 * version.
 */
namespace Mfiles.SharePoint.Connector.Core.Factories
{
    using ConnectorOperations;
    using CyviRel.Extensibility.ExternalRepositories;
    using CyviRel.Extensibility.ExternalRepositories.Exceptions;

    public class ObjectVersionInfoFactory : IObjectVersionInfoFactory
    {
        private readonly IFileInfoFactory _fileInfoFactory;

        public ObjectVersionInfoFactory(IFileInfoFactory fileInfoFactory)
        {
            _fileInfoFactory = fileInfoFactory;
        }

        public ObjectVersionInfo CreateObjectVersionInfo(IObjectInfoCarrier objectInfoCarrier, ConnectorIdentity connectorIdentity)
        {
            // Only non-root identities are accepted; FolderDataFactory skips the root before
            // object data is built.
            if (connectorIdentity.IsRoot)
                throw new ConnectorException(ErrorType.Unknown, $"The method shall not be called for connector root.");

            ObjectVersionIdentity identity = IdentityConversion.AsObjectVersionIdentity(connectorIdentity, objectInfoCarrier.TimeLastModified);

            ObjectCapabilities objectCapabilities = objectInfoCarrier.Capabilities;
            // The parent folder is taken from the connector identity, not from the carrier.
            FolderIdentity parentFolderId = IdentityConversion.AsFolderIdentity(connectorIdentity.GetParentIdentity());

            var objectVersionInfo = new ObjectVersionInfo
            {
                Name = objectInfoCarrier.DisplayName,
                DisplayId = objectInfoCarrier.ServerUrl.Value,
                CreatedAt = objectInfoCarrier.TimeCreated,
                ModifiedAt = objectInfoCarrier.TimeLastModified,
                Identity = identity,
                HasRelationships = false,
                FileContainerType = objectInfoCarrier.FileContainerType,
                ObjectCapabilities = objectCapabilities,
                ParentFolderId = parentFolderId,
                IconId = objectInfoCarrier.Icon.ToString(),
                IsFolder = objectInfoCarrier.IsFolder
            };

            // Files are added in the carrier's enumeration order, and an item with no attached
            // files adds no entries.
            foreach (IFileInfoCarrier fileInfoCarrier in objectInfoCarrier.AttachedFiles)
            {
                ObjectFileInfo fileInfo = _fileInfoFactory.CreateFileVersionInfo(fileInfoCarrier, identity);
                objectVersionInfo.Files.Add(fileInfo);
            }

            return objectVersionInfo;
        }
    }
}
