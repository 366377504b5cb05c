/*
 * Presents a CSOM Web as a read-only folder-like object. The blacklist, the Azure AD flag and the
 * site id are passed down to every list, file, folder, sub-web and role-assignment adaptor it
 * creates. Every capability is fixed to false when the object is built. GetPropertiesToLoad lists
 * the Web properties that must be loaded before these members are read.
 */
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Urls;
using Mfiles.SharePoint.Connector.Core.Factories;
using Mfiles.SharePoint.Connector.Online.ExtensionMethods;
using Microsoft.SharePoint.Client;
using CyviRel.Extensibility.ExternalRepositories;
using static Mfiles.SharePoint.Connector.Core.IconManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Mfiles.SharePoint.Connector.Online.Adaptors.SharePoint
{
    /// <summary>
    /// A basic implementation of <see cref="IWebAdaptor"/>.
    /// </summary>
    internal partial class OnlineWebAdaptor : IWebAdaptor, IObjectInfoCarrier, IInfoCarrier, IPermissionHolder
    {
        #region Privates

        /// <summary>
        /// Decides which role-assignment adaptor is used, and is forwarded to every child adaptor.
        /// </summary>
        private bool _hasAzureADAwareness;
        private string _siteId;

        #endregion

        #region fields

        public Web Web;

        private HashSet<string> Blacklist { get; }

        #endregion

        #region from IWebAdaptor

        public Guid AppInstanceId => Web.AppInstanceId;

        /// <summary>
        /// Lazy: every enumeration builds new list adaptors that share this web's blacklist, flag
        /// and site id.
        /// </summary>
        public IEnumerable<IListAdaptor> Lists => Web.Lists.Select(l => new OnlineListAdaptor(l, Blacklist, _hasAzureADAwareness, _siteId));

        public List<IRoleAssignmentAdaptor> RoleAssignments
        {
            get
            {
                List<Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint.IRoleAssignmentAdaptor> roleAssignmentAdaptors = new List<Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint.IRoleAssignmentAdaptor>();
                // A new list is built on every read, and each assignment is wrapped according to
                // the Azure AD flag.
                foreach (var roleAssignment in Web.RoleAssignments)
                {
                    roleAssignmentAdaptors.Add(_hasAzureADAwareness ?
                        (IRoleAssignmentAdaptor)new AzureADAwareOnlineRoleAssignmentAdaptor(roleAssignment, _siteId) : (IRoleAssignmentAdaptor)new OnlineRoleAssignmentAdaptor(roleAssignment));
                }
                return roleAssignmentAdaptors;
            }
        }

        public SharePointUrl ServerUrl => new SharePointUrl(Web.ServerRelativeUrl);

        public FileContainerType FileContainerType => FileContainerType.Folder;

        public Icons Icon => Icons.IconFolder;

        public bool IsFolder => true;

        public IEnumerable<IFileInfoCarrier> AttachedFiles => new IFileInfoCarrier[0];

        public ObjectCapabilities Capabilities { get; }

        /// <summary>
        /// Needs ParentWeb.Title, which GetRequiredProperties loads.
        /// </summary>
        public string ParentFolderDisplayName => Web.ParentWeb.Title;

        public string ParentFolderDisplayNameAsPath { get; set; }

        /// <summary>
        /// Each key in the web's property bag becomes one field-value adaptor holding that key's
        /// value.
        /// </summary>
        public IEnumerable<IFieldValueAdaptor> Properties => Web.AllProperties.FieldValues.Keys.Select(k => new OnlineFieldValueAdaptor(k, Web.AllProperties.FieldValues[k]));

        public string DisplayName => Title;

        public DateTime TimeCreated => Web.Created;

        /// <summary>
        /// The last-modified time is the date the web's last item was modified.
        /// </summary>
        public DateTime TimeLastModified => Web.LastItemModifiedDate;

        public string Title => Web.Title;

        /// <summary>
        /// Child adaptors are built with null for their own sub-web collection.
        /// </summary>
        public IEnumerable<IWebAdaptor> Webs => SubWebsites.Select(w => new OnlineWebAdaptor(w, null, Blacklist, _hasAzureADAwareness, _siteId));

        #endregion

        #region IWebAdapter

        public WebCollection SubWebsites { get; }

        #endregion

        #region Overriden methods
        public bool IsNullOnServer => Web.IsNullOnServer();

        #endregion

        #region constructors

        /// <summary>
        /// Creates a new instance of <see cref="OnlineWebAdaptor"/>.
        /// </summary>
        /// <param name="web">The web to adapt.</param>
        public OnlineWebAdaptor(Web web, WebCollection subWebsites, HashSet<string> blacklist, bool hasAzureADAwareness, string siteId)
        {
            Web = web;
            SubWebsites = subWebsites;
            Blacklist = blacklist;
            _hasAzureADAwareness = hasAzureADAwareness;
            this._siteId = siteId;
            // Capabilities are worked out once here and never change afterwards.
            Capabilities = CreateObjectCapabilities();
        }

        #endregion

        #region Overridables

        public IFileAdaptor PrepareCollectionOfFileByUrl(SharePointUrl url, Func<string> parentNameCollectorFunction)
        {
            // FromDecodedUrl treats url.Value as already decoded, so characters such as '%' or '#'
            // in names are kept literally; the same holds for the list and folder lookups below.
            return new OnlineFileAdaptor(this.Web.GetFileByServerRelativePath(ResourcePath.FromDecodedUrl(url.Value)), _hasAzureADAwareness, _siteId);
        }

        public IListAdaptor PrepareCollectionOfListByUrl(SharePointUrl url)
        {
            return new OnlineListAdaptor(this.Web.GetListUsingPath(ResourcePath.FromDecodedUrl(url.Value)), Blacklist, _hasAzureADAwareness, _siteId);
        }

        public IFolderAdaptor PrepareCollectionOfFolderByUrl(SharePointUrl url, string folderParentName)
        {
            return new OnlineFolderAdaptor(this.Web.GetFolderByServerRelativePath(ResourcePath.FromDecodedUrl(url.Value)), folderParentName, false, Blacklist, _hasAzureADAwareness, _siteId);
        }

        public static Expression<Func<Web, object>>[] GetPropertiesToLoad(bool folderPermissionsNeeded, bool includeChildren, HashSet<string> blacklist)
        {
            // The base properties come first; permission expressions are appended only when folder
            // permissions are needed.
            List<Expression<Func<Web, object>>> propertiesToLoad = GetRequiredProperties(folderPermissionsNeeded, includeChildren, blacklist);

            //Permission - related properties and methods
            if (folderPermissionsNeeded)
            {
                propertiesToLoad.AddRange(GetPermissionProperties());
            }

            return propertiesToLoad.ToArray();
        }

        #endregion

        #region private methods

        private static List<Expression<Func<Web, object>>> GetRequiredProperties(bool folderPermissionsNeeded, bool includeChildren, HashSet<string> blacklist)
        {
            List<Expression<Func<Web, object>>> propertiesToLoad = new List<Expression<Func<Web, object>>>
            {


                //RootFolder - related properties, methods
                w => w.Title,
                w => w. ServerRelativeUrl,

                //Related to Azure AD
                w => w.AppInstanceId,

                //Created and LastItemModifiedDate properties need to be loaded explicitly (CAML query won't return them).
                w => w.Created,
                w => w.LastItemModifiedDate,
                w => w.ParentWeb.Title,
                w => w.AllProperties
            };

            if (includeChildren)
            {
                // Child expressions come from GetChildProperties, which receives the permission
                // flag and the blacklist.
                propertiesToLoad.AddRange(GetChildProperties(folderPermissionsNeeded, blacklist));
            }

            return propertiesToLoad;
        }

        /// <summary>
        /// Every operation and every edit flag is false, so a web is never changed through this
        /// adaptor.
        /// </summary>
        private ObjectCapabilities CreateObjectCapabilities()
        {
            return new ObjectCapabilities
            {
                //Not supported operations
                CanHaveHistory = false,
                CanHaveRelationships = false,
                AddAndRemoveFiles = false, //Server returns: "You cannot upload this document using the Upload Document command"
                CanBeDeleted = false, //Method is removed in SP 2016. Webs are stored in the folders themselves (no DB table migth be accessed for web deletion, e.g.: "delete from [Webs] where [FullPath]=@param2")
                CanBeDestroyed = false,
                CanBeRenamed = false,
                CanBeUndeleted = false,

                //All kinds of read-only settings
                EditableFiles = false,
                EditableAssignments = false,
                EditableMetadata = false,
                EditableOldVersionDetails = false,
                EditableVersionComments = false,
                EditableWorkflows = false,
                SingleFileMultiFileConversion = false,
                CanChangeFileType = false,
            };
        }

        #endregion
    }
}
