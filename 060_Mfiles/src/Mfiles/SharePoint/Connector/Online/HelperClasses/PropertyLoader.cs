/*
 * Implements IPropertyLoader for SharePoint Online by queueing property loads on the shared client
 * for files, lists, folders and webs. Each method casts the general adaptor to its Online type,
 * chooses a property set from the request level and hands that set to _client.Load. Permission
 * data is added only for requests at the Permissions level. Folder and web loads also pass the
 * blacklist given at construction to the adaptors' property builders.
 */
using System.Collections.Generic;
using Mfiles.SharePoint.Connector.Core.Adaptors;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using Mfiles.SharePoint.Connector.Core.HelperClasses;
using Mfiles.SharePoint.Connector.Online.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Online.ConnectorOperations;
using Microsoft.SharePoint.Client;
using System.Linq.Expressions;

namespace Mfiles.SharePoint.Connector.Online.HelperClasses
{
    public class PropertyLoader : IPropertyLoader
    {
        ISharePointClientOnline _client;
        /// <summary>
        /// Handed to the folder and web property builders; the set given by the caller is stored,
        /// not copied.
        /// </summary>
        private HashSet<string> _blacklist;

        public PropertyLoader(ISharePointClientOnline client, HashSet<string> blacklist)
        {
            _client = client;
            _blacklist = blacklist;
        }

        public string CollectParentDisplayNameAsPathForFile(ConnectorIdentity identity)
        {
            // Resolves the parent identity first, so the path returned is that of the container,
            // not of the file.
            return _client.GetDisplayNameAsPath(identity.GetParentIdentity());
        }

        public void SetFilePropertiesUpToBeLoaded(IFileAdaptor file, PropertyRequest request)
        {
            // Callers must pass an OnlineFileAdaptor. For any other adaptor the as cast gives null
            // and the Load below throws.
            var sharepointFile = file as OnlineFileAdaptor;
            // Files have no Minimum branch: every request loads the full file property set, and
            // permissions are added only at the Permissions level.
            var propertiesToLoad = OnlineFileAdaptor.GetPropertiesToLoad(PermissionsNeeded(request));
            _client.Load<File>(sharepointFile.File, propertiesToLoad);
        }

        public void SetListPropertiesUpToBeLoaded(IListAdaptor list, PropertyRequest request)
        {
            var sharePointList = list as OnlineListAdaptor;

            // Minimum loads only the list title; every other level loads the full list property
            // set.
            if (request.RequestLevel == PropertyRequestLevel.Minimum)
            {
                _client.Load<List>(sharePointList.List, p => p.Title);
            }
            else
            {
                var permissions = PermissionsNeeded(request);
                var propertiesToLoad = OnlineListAdaptor.GetPropertiesToLoad(permissions);
                _client.Load<List>(sharePointList.List, propertiesToLoad);
            }
        }

        public void SetFolderPropertiesUpToBeLoaded(IFolderAdaptor folder, PropertyRequest folderPropertiesRequest, PropertyRequest objectPropertiesRequest,
            bool includeChildren, bool includeParentFolderName)
        {
            var sharePointFolder = folder as OnlineFolderAdaptor;

            // Example: a Minimum request loads only Name and ignores includeChildren,
            // includeParentFolderName and the object request.
            if (folderPropertiesRequest.RequestLevel == PropertyRequestLevel.Minimum)
            {
                _client.Load<Folder>(sharePointFolder.Folder, f => f.Name);
            }
            else
            {
                bool permissionsNeeded = PermissionsNeeded(folderPropertiesRequest);
                // Permissions for the folder itself and for the objects inside it are decided from
                // two separate requests, so child object permissions can be loaded without the
                // folder's own permissions.
                bool objectPermissionsNeeded = PermissionsNeeded(objectPropertiesRequest);
                var loadedProperties = OnlineFolderAdaptor.GetPropertiesToLoad(permissionsNeeded, objectPermissionsNeeded, 
                    includeChildren, includeParentFolderName, isListFolder: false, _blacklist);
                _client.Load(sharePointFolder.Folder, loadedProperties);
            }
        }

        public void SetWebPropertiesUpToBeLoaded(IWebAdaptor website, PropertyRequest propertiesRequest, bool includeChildren)
        {
            var sharePointWeb = website as OnlineWebAdaptor;

            // Webs test for OnlyDisplayName rather than Minimum, as lists and folders do; only
            // that level loads the title alone.
            if (propertiesRequest.RequestLevel == PropertyRequestLevel.OnlyDisplayName)
            {
                _client.Load<Web>(sharePointWeb.Web, w => w.Title);
            }
            else
            {
                _client.Load(sharePointWeb.Web, OnlineWebAdaptor.GetPropertiesToLoad(PermissionsNeeded(propertiesRequest), includeChildren, _blacklist));
            }
        }

        private bool PermissionsNeeded(PropertyRequest request)
        {
            // True only at the Permissions level; every other level loads no permission data.
            return request.RequestLevel == PropertyRequestLevel.Permissions;
        }
    }
}
