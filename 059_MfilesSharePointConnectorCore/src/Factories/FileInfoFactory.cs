/*
 * Turns a file carrier into the file info the external repository API expects, copying the name,
 * timestamps and size as they are.
 */
using CyviRel.Extensibility.ExternalRepositories;

namespace Mfiles.SharePoint.Connector.Core.Factories
{
    public class FileInfoFactory : IFileInfoFactory
    {
        public ObjectFileInfo CreateFileVersionInfo(IFileInfoCarrier file, Identity parentObjectIdentity)
        {
            // The version identity pairs the parent object's id with the last-modified time, so it
            // follows the file's modification time rather than a separate version counter.
            var fileVersionIdentity = new FileVersionIdentity(parentObjectIdentity.Id, file.TimeLastModified);

            return new ObjectFileInfo()
            {
                Name = file.FileName,
                Identity = fileVersionIdentity,
                CreatedAt = file.TimeCreated,
                ModifiedAt = file.TimeLastModified,
                Size = file.Size,
                SizePrecision = file.FileSizePrecision
            };
        }
    }
}
