using Microsoft.SharePoint.Client;
using CyviRel.Extensibility.ExternalRepositories;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Urls;
using Mfiles.SharePoint.Connector.Core.Factories;
using static Mfiles.SharePoint.Connector.Core.IconManager;
using Mfiles.SharePoint.Connector.Online.ExtensionMethods;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Mfiles.SharePoint.Connector.Online.Adaptors.SharePoint
{
    /// <summary>
    /// A modern adaptor for the <see cref="Microsoft.SharePoint.Client.File"/> class.
    /// </summary>
    internal partial class OnlineFileAdaptor : IFileAdaptor, IPermissionHolder
    {
        /// <summary>
        /// A handle, that gives access to the <see cref="Stream"/>.
        /// </summary>
        private ClientResult<Stream> _streamResult;

        /// <summary>
        /// A handle, that gives access to the new recycle item id.
        /// </summary>
        private ClientResult<Guid> _recycleResult;
        /// <summary>
        /// Chooses whether the checked-out user resolves through the directory-aware principal
        /// adaptor.
        /// </summary>
        private readonly bool _hasAzureADAwareness;
        private string _siteId;

        public IPrincipalAdaptor CheckedOutByUser
        {
            get
            {
                if (_hasAzureADAwareness == false)
                    return new OnlinePrincipalAdaptor(this.File.CheckedOutByUser);
                else
                    return new AzureADAwareSharePoint.AzureADAwareOnlinePrincipalAdaptor(this.File.CheckedOutByUser, _siteId);
            }
        }

        public string DisplayName { get { return ListItemAllFields.DisplayName; } }

        /// <summary>
        /// "File_x0020_Type" is the encoded internal field name, with the space written as _x0020_.
        /// All ListItemAllFields reads need the item loaded first.
        /// </summary>
        public string Extension { get { return (string)File.ListItemAllFields["File_x0020_Type"]; } }

        public Microsoft.SharePoint.Client.File File { get; }

        /// <summary>
        /// Returns the precision of file size.
        /// </summary>
        public FileSizePrecision FileSizePrecision { get { return FileSizePrecision.Exact; } }

        public string FileDirRef { get { return (string)File.ListItemAllFields["FileDirRef"]; } }
        /// <summary>
        /// Returns the name of the file (with the extesion).
        /// </summary>
        public string FileLeafRef { get { return (string)File.ListItemAllFields["FileLeafRef"]; } set { File.ListItemAllFields["FileLeafRef"] = value; } }

        public bool IsCheckedOut { get { return File.CheckOutType != CheckOutType.None; } }

        public long Size { get { return File.Length; } }

        /// <summary>
        /// Returns the NAME of the file (not the title property).
        /// </summary>
        public string FileName { get { return File.Name; } }

        /// <summary>
        /// Returns the role assignments for the file.
        /// </summary>
        public List<IRoleAssignmentAdaptor> RoleAssignments { get { return ListItemAllFields.RoleAssignments; } }

        public IListItemAdaptor ListItemAllFields { get; }

        /// <summary>
        /// A URL to the file (server relative).
        /// </summary>
        public SharePointUrl ServerUrl { get { return new SharePointUrl(File.ServerRelativeUrl); } }

        /// <summary>
        /// Returns ListItem.
        /// </summary>
        public FileContainerType FileContainerType { get { return FileContainerType.ListItem; } }

        /// <summary>
        /// Returns <see cref="Icons.File"/> for this class.
        /// </summary>
        public Icons Icon { get { return Icons.File; } }

        /// <summary>
        /// Returns false for this class.
        /// </summary>
        public bool IsFolder { get { return false; } }

        /// <summary>
        /// Returns all attached files. For the file class it is only this singe file.
        /// </summary>
        public IEnumerable<IFileInfoCarrier> AttachedFiles { get { return new OnlineFileAdaptor[1] { this }; } }

        /// <summary>
        /// Indicates what actions are available for the object.
        /// </summary>
        public ObjectCapabilities Capabilities { get; }

        public string ParentFolderDisplayName { get { return GetParentDisplayName(); } }

        /// <summary>
        /// Display name of the parent folder as path.
        /// </summary>
        public string ParentFolderDisplayNameAsPath
        {
            get;
            set;
        }

        public IEnumerable<IFieldValueAdaptor> Properties { get { return ListItemAllFields.FieldValues.Values; } }

        public DateTime TimeCreated { get { return File.TimeCreated; } }

        public DateTime TimeLastModified { get { return File.TimeLastModified; } }

        /// <summary>
        /// Search metadata: "Title".
        /// </summary>
        public string Title { get { return (string)File.ListItemAllFields["Title"]; } set { File.ListItemAllFields["Title"] = value; } }

        /// <summary>
        /// True when the file sits in a subfolder rather than directly in the list root. The
        /// comparison ignores case, as server-relative URLs are compared that way here.
        /// </summary>
        public bool IsFolderParent { get { return string.Compare(File.ListItemAllFields.ParentList.RootFolder.ServerRelativeUrl, FileDirRef, true) != 0; } }

        /// <summary>
        /// A file can load while its list item does not, for example when access is missing, so
        /// both are checked.
        /// </summary>
        public bool IsNullOnServer { get { return File.IsNullOnServer() || File.ListItemAllFields.IsNullOnServer() ; } }

        public OnlineFileAdaptor(Microsoft.SharePoint.Client.File file, bool hasAzureADAwareness, string siteId)
        {
            this.File = file;
            this.ListItemAllFields = new OnlineListItemAdaptor(File.ListItemAllFields, hasAzureADAwareness, siteId);
            this._hasAzureADAwareness = hasAzureADAwareness;
            this._siteId = siteId;

            //object capabilities
            Capabilities = CreateObjectCapabilities();
        }

        /// <summary>
        /// The numeric values of MoveOperationType must match CSOM MoveOperations for the cast to
        /// keep its meaning.
        /// </summary>
        public void MoveTo(string newUrl, MoveOperationType operationType)
        {
            var moveOperationType = (MoveOperations)operationType;
            File.MoveTo(newUrl, moveOperationType);
        }
        public void CheckIn(string comment, Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint.CheckinType checkInType)
        {
            File.CheckIn(comment, (Microsoft.SharePoint.Client.CheckinType)checkInType);
        }

        public void CheckOut()
        {
            File.CheckOut();
        }

        public void DeleteObject()
        {
            File.ListItemAllFields.DeleteObject();
        }

        /// <summary>
        /// Returns the Guid of the INEW recycle bin item.
        /// The method makes the Guid unavailble afterwards!
        /// </summary>
        /// <returns></returns>
        public Guid GetNewRecycleItemId()
        {
            // The value can be read once only. A second call hits a null handle and throws.
            // SetupUpForRecycling must come first, and the query must be executed in between.
            var guid = _recycleResult.Value;
            _recycleResult = null;
            return guid;
        }
        public Stream GetStream()
        {
            // Valid only after SetupForStreaming and an executed query.
            return _streamResult.Value;
        }

        public void SetupForStreaming()
        {
            _streamResult = File.OpenBinaryStream();
        }

        /// <summary>
        /// Marks the File for recycling. The append run needs to load the 
        /// <see cref="GetNewRecycleItemId"/> property (see the documentation there).
        /// </summary>
        public void SetupUpForRecycling()
        {
            // Recycles the list item, not only the file. The returned handle holds the recycle bin
            // item id after execution.
            _recycleResult = File.ListItemAllFields.Recycle();
        }

        public void UndoCheckOut()
        {
            File.UndoCheckOut();
        }

        /// <summary>
        /// Generates the object properties to load like this:
        /// <para><c>Microsoft.SharePoint.Client.File.CheckedOutByUser.LoginName</c></para>
        /// </summary>
        /// <returns></returns>
        public static System.Linq.Expressions.Expression<Func<Microsoft.SharePoint.Client.File, object>>[] GetPropertiesToLoad(bool objectPermissionsNeeded)
        {
            var expressions = GetRequiredProperties();

            if (objectPermissionsNeeded)
                expressions.AddRange(GetPermissionProperties());

            return expressions.ToArray();
        }
        private static List<System.Linq.Expressions.Expression<Func<Microsoft.SharePoint.Client.File, object>>> GetRequiredProperties()
        {
            var propertyList = new List<System.Linq.Expressions.Expression<Func<Microsoft.SharePoint.Client.File, object>>>();
            propertyList.Add(f => f.ServerRelativeUrl);
            propertyList.Add(f => f.Name);
            propertyList.Add(f => f.TimeCreated);
            propertyList.Add(f => f.TimeLastModified);
            propertyList.Add(f => f.Length);
            propertyList.Add(f => f.Title);
            propertyList.Add(f => f.SiteId);
            propertyList.Add(f => f.CheckOutType);
            // All fields read through CheckedOutByUser are loaded explicitly. Without them the
            // principal adaptors would find them unloaded.
            propertyList.Add(f => f.CheckedOutByUser.LoginName);
            propertyList.Add(f => f.CheckedOutByUser.IsSiteAdmin);
            propertyList.Add(f => f.CheckedOutByUser.PrincipalType);
            propertyList.Add(f => f.CheckedOutByUser.Title);
            propertyList.Add(f => f.CheckedOutByUser.Id);
            propertyList.Add(f => f.CheckedOutByUser.AadObjectId);
            propertyList.Add(f => f.ListItemAllFields);
            propertyList.Add(f => f.ListItemAllFields.DisplayName);
            propertyList.Add(f => f.ListItemAllFields.Folder.Name);
            propertyList.Add(f => f.ListItemAllFields.Folder.ServerRelativeUrl);
            propertyList.Add(f => f.ListItemAllFields.ParentList.Title);
            propertyList.Add(f => f.ListItemAllFields.ParentList.Hidden);
            // The root folder URL is needed by IsFolderParent to tell a folder parent from the
            // list root.
            propertyList.Add(f => f.ListItemAllFields.ParentList.RootFolder.ServerRelativeUrl);
            return propertyList;
        }

        private ObjectCapabilities CreateObjectCapabilities()
        {
            return new ObjectCapabilities
            {
                CanHaveHistory = false,
                CanHaveRelationships = false,
                AddAndRemoveFiles = false,
                CanBeDeleted = true,
                CanBeDestroyed = true,
                CanBeRenamed = true,
                CanBeUndeleted = true,
                EditableFiles = true,
                EditableAssignments = false,
                EditableMetadata = false,
                EditableOldVersionDetails = false,
                EditableVersionComments = false,
                EditableWorkflows = false,
                SingleFileMultiFileConversion = false,
                CanChangeFileType = true
            };
        }

        private string GetParentDisplayName()
        {
            // The parent list couldn't be loaded. This means that the list was deleted or did not access for the 
            // current context.
            if (File.ListItemAllFields.ParentList.IsNullOnServer())
                return "UNKNOWN PARENT";

            // For a folder parent, the name is the last segment of FileDirRef after trailing
            // slashes are trimmed, so "/sites/a/Docs/Sub/" gives "Sub". For a file in the list
            // root, the name is the list title.
            return IsFolderParent
                ? FileDirRef.TrimEnd('/').Split('/').Last()
                 : File.ListItemAllFields.ParentList.Title;
        }
    }
}
