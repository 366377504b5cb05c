/*
 * Maps a SharePoint object carrier to folder info, choosing between a root folder and an ordinary
 * object folder according to the identity.
 */
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using CyviRel.Extensibility.ExternalRepositories;

namespace Mfiles.SharePoint.Connector.Core.Factories
{
    public class FolderInfoFactory : IFolderInfoFactory
    {
        public FolderInfo CreateFolderInfo(IObjectInfoCarrier objectInfoCarrier, ConnectorIdentity identity)
        {
            FolderInfo folderInfo;

            // A root folder is described only by the identity id and the icon, and no display-name
            // path is built for it.
            if (identity.IsRoot)
            {
                folderInfo = FolderInfo.CreateRootFolder(identity.Id, objectInfoCarrier.Icon.ToString());
            }
            else
            {
                // The path is the parent display-name path plus "/" plus this name. For example,
                // "/Site/Docs" and "Reports" give "/Site/Docs/Reports", which GetPathToFolder
                // turns into the folder path. The type label is always "Folder".
                folderInfo = FolderInfo.CreateObjectFolder(identity.GetPathToFolder(objectInfoCarrier.ParentFolderDisplayNameAsPath + "/" + objectInfoCarrier.DisplayName), objectInfoCarrier.DisplayName, "Folder", objectInfoCarrier.Icon.ToString());
            }

            return folderInfo;
        }
    }
}
