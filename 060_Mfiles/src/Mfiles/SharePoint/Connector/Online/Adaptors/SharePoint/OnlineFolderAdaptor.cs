/*
 * Adapts a SharePoint client Folder into the connector's read-only folder adaptor. Its properties,
 * permissions and role assignments come from the folder's own list item, through one
 * OnlineListItemAdaptor built in the constructor. Files and Folders wrap the children anew on
 * every enumeration and drop any the server reports as null. The Azure AD flag, site id and
 * blacklist set are passed unchanged to each child adaptor. GetPropertiesToLoad builds the
 * expressions a caller must load and execute before reading these members.
 */
using Microsoft.SharePoint.Client;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Urls;
using Mfiles.SharePoint.Connector.Core.Factories;
using CyviRel.Extensibility.ExternalRepositories;
using static Mfiles.SharePoint.Connector.Core.IconManager;
using Mfiles.SharePoint.Connector.Online.ExtensionMethods;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Mfiles.SharePoint.Connector.Online.Adaptors.SharePoint
{
    internal partial class OnlineFolderAdaptor : IFolderAdaptor
    {
        private Folder _folder;

        private HashSet<string> Blacklist { get; }

        private readonly OnlineListItemAdaptor _rootItem;
        /// <summary>
        /// Called on every read of ParentFolderDisplayName, so the name can be derived from the
        /// wrapped folder at that moment.
        /// </summary>
        private Func<Folder, string> _getParentFolderDisplayName;
        private bool _hasAzureADAwareness;
        private string _siteId;

        /// <summary>
        /// The fixed parent name is wrapped in a function that ignores its folder argument, so both
        /// constructors share one body.
        /// </summary>
        public OnlineFolderAdaptor(Folder folder, string parentFolderDisplayName, bool isListRootFolder, HashSet<String> blacklist, bool hasAzureADAwareness, string siteId)
            : this(folder,
                  (Folder _) => parentFolderDisplayName,
                  isListRootFolder,
                  blacklist,
                  hasAzureADAwareness,
                  siteId)
        { }

        public OnlineFolderAdaptor(Folder folder, Func<Folder, string> getParentFolderDisplayName, bool isListRootFolder, HashSet<String> blacklist, bool hasAzureADAwareness, string siteId)
        {
            _folder = folder;
            _getParentFolderDisplayName = getParentFolderDisplayName;
            // Constructing the item adaptor reads nothing yet; each member that uses it later
            // needs ListItemAllFields to be loaded.
            _rootItem = new OnlineListItemAdaptor(folder.ListItemAllFields, hasAzureADAwareness, siteId);
            Blacklist = blacklist;
            IsListRootFolder = isListRootFolder;
            _hasAzureADAwareness = hasAzureADAwareness;
            _siteId = siteId;

            // Every capability is false, so the folder is exposed as read-only in every respect.
            Capabilities = CreateObjectCapabilities();
        }

        public Folder Folder => _folder;

        public bool IsFolder => true;

        /// <summary>
        /// Each enumeration creates new file adaptors and filters out files that are null on the
        /// server.
        /// </summary>
        public IEnumerable<IFileAdaptor> Files => _folder.Files.Select(f => new OnlineFileAdaptor(f, _hasAzureADAwareness, _siteId)).Where(f => !f.IsNullOnServer);

        public IEnumerable<IFileInfoCarrier> AttachedFiles => new IFileInfoCarrier[0];

        public ObjectCapabilities Capabilities { get; }

        public string ParentFolderDisplayName => _getParentFolderDisplayName.Invoke(  _folder);

        public string ParentFolderDisplayNameAsPath { get; set; }

        public IEnumerable<IFieldValueAdaptor> Properties => _rootItem.FieldValues.Values;

        /// <summary>
        /// Each child receives this folder's Name as its parent display name and is never marked as
        /// a list root. It shares the same blacklist set instance.
        /// </summary>
        public IEnumerable<IFolderAdaptor> Folders => _folder.Folders.Select(fo => new OnlineFolderAdaptor(fo, DisplayName, false, Blacklist, _hasAzureADAwareness, _siteId)).Where(f => !f.IsNullOnServer);

        public string Name => _folder.Name;

        public List<IRoleAssignmentAdaptor> RoleAssignments => _rootItem.RoleAssignments;

        public SharePointUrl ServerUrl => new SharePointUrl(_folder.ServerRelativeUrl);

        public FileContainerType FileContainerType => FileContainerType.SingleDocument;

        public Icons Icon => Icons.Folder;

        /// <summary>
        /// The folder counts as missing when either the folder itself or its list item is null on
        /// the server. Files and Folders rely on this to filter children.
        /// </summary>
        public bool IsNullOnServer => _folder.IsNullOnServer() || _folder.ListItemAllFields.IsNullOnServer();

        /// <summary>
        /// Required properties come first, and permission expressions are appended only when
        /// folderPermissionsNeeded is true. For example, (true, false, false, false, false, set)
        /// returns the eight base expressions followed by the permission ones.
        /// </summary>
        public static Expression<Func<Folder, object>>[] GetPropertiesToLoad(bool folderPermissionsNeeded, bool objectPermissionsNeeded, bool includeChildren, bool includeParentFolderName, bool isListFolder, HashSet<string> blacklist)
        {
            List<Expression<Func<Folder, object>>> properties = GetRequiredProperties(folderPermissionsNeeded, objectPermissionsNeeded, includeChildren, includeParentFolderName, isListFolder, blacklist);

            if (folderPermissionsNeeded)
                properties.AddRange(GetPermissionProperties());

            return properties.ToArray();
        }

        private static List<Expression<Func<Folder, object>>> GetRequiredProperties(bool folderPermissionsNeeded, bool objectPermissionsNeeded, bool includeChildren, bool includeParentFolderName, bool isListFolder, HashSet<string> blacklist)
        {
            var result = new List<Expression<Func<Folder, object>>>()
            {
                fo => fo.Name,
                fo => fo.ServerRelativeUrl,
                fo => fo.TimeCreated,
                fo => fo.TimeLastModified,

                fo => fo.ListItemAllFields,
                fo => fo.ListItemAllFields.DisplayName,

                fo => fo.ListItemAllFields.ParentList.Title,
                fo => fo.ListItemAllFields.ParentList.Hidden,
            };

            // Only needed when a caller derives the parent name from ParentFolder.Name.
            if (includeParentFolderName)
                result.AddRange(new List<Expression<Func<Folder, object>>>()
                {
                    fo => fo.ParentFolder.Name
                });

            // Without children, the child flags and blacklist have no effect on the result.
            if (!includeChildren)
                return result;

            var childProperties = GetChildProperties(folderPermissionsNeeded, objectPermissionsNeeded, isListFolder, blacklist);

            result.AddRange(childProperties);

            return result;
        }

        private ObjectCapabilities CreateObjectCapabilities()
        {
            return new ObjectCapabilities()
            {
                CanHaveHistory = false,
                CanHaveRelationships = false,
                AddAndRemoveFiles = false,
                CanBeDeleted = false,
                CanBeDestroyed = false,
                CanBeRenamed = false,
                CanBeUndeleted = false,
                EditableFiles = false,
                EditableAssignments = false,
                EditableMetadata = false,
                EditableOldVersionDetails = false,
                EditableVersionComments = false,
                EditableWorkflows = false,
                SingleFileMultiFileConversion = false,
                CanChangeFileType = false
            };
        }

        private bool IsListRootFolder { get; }

        /// <summary>
        /// The folder Name is returned, not the list item's DisplayName, even though the latter is
        /// loaded.
        /// </summary>
        public string DisplayName => _folder.Name;

        public DateTime TimeCreated => _folder.TimeCreated;

        public DateTime TimeLastModified => _folder.TimeLastModified;     
    }
}
