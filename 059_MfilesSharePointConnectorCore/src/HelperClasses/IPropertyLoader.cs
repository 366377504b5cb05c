/*
 * Each Set...UpToBeLoaded method returns void and takes an adaptor plus a PropertyRequest. Folders
 * take separate folder and object requests plus flags for children and the parent folder name, and
 * webs take a flag for children. CollectParentDisplayNameAsPathForFile instead returns a string
 * built from a file's identity.
 */
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;

namespace Mfiles.SharePoint.Connector.Core.HelperClasses
{
    public interface IPropertyLoader
    {
        string CollectParentDisplayNameAsPathForFile(ConnectorIdentity identity);

        void SetFilePropertiesUpToBeLoaded(IFileAdaptor file, PropertyRequest request);
        
        void SetListPropertiesUpToBeLoaded(IListAdaptor list, PropertyRequest request);

        void SetFolderPropertiesUpToBeLoaded(IFolderAdaptor folder, PropertyRequest folderPropertiesRequest, 
            PropertyRequest objectPropertiesRequest, bool includeChildren, bool includeParentFolderName);

        void SetWebPropertiesUpToBeLoaded(IWebAdaptor website, PropertyRequest propertiesRequest, bool includeChildren);
    }
}
