/*
 * Adapts a SharePoint client List into the connector's read-only folder-like adaptor. Titles,
 * dates and flags come from the list itself, while Properties come from the root folder's list
 * item. RootFolder returns an OnlineFolderAdaptor marked as the list root, with the list title as
 * its parent name. Properties, RoleAssignments and RootFolder build fresh adaptors on each read.
 * GetPropertiesToLoad lists the expressions that must be loaded before these members are read.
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
using System.Linq.Expressions;

namespace Mfiles.SharePoint.Connector.Online.Adaptors.SharePoint
{
    internal partial class OnlineListAdaptor : IListAdaptor
    {
        private bool _hasAzureADAwareness;
        private string _siteId;
        private HashSet<string> Blacklist { get; }

        /// <summary>
        /// Public readonly field, so callers can reach the underlying client List directly.
        /// </summary>
        public readonly List List;

        public string DisplayName => List.Title;

        public DateTime TimeCreated => List.Created;

        /// <summary>
        /// The list's last modification time here is the date its last item changed.
        /// </summary>
        public DateTime TimeLastModified => List.LastItemModifiedDate;

        public SharePointUrl ServerUrl => new SharePointUrl(List.RootFolder.ServerRelativeUrl);

        public FileContainerType FileContainerType => FileContainerType.SingleDocument;

        public Icons Icon => Icons.Folder;

        public bool IsFolder => true;

        public IEnumerable<IFileInfoCarrier> AttachedFiles => new IFileInfoCarrier[0];

        public ObjectCapabilities Capabilities { get; }

        /// <summary>
        /// A list's parent is its web, so the web title stands in for a parent folder name.
        /// </summary>
        public string ParentFolderDisplayName => List.ParentWeb.Title;

        public string ParentFolderDisplayNameAsPath { get; set; }

        /// <summary>
        /// A new item adaptor is created on each read, and only its non-null field values are
        /// returned.
        /// </summary>
        public IEnumerable<IFieldValueAdaptor> Properties => new OnlineListItemAdaptor(List.RootFolder.ListItemAllFields, _hasAzureADAwareness, _siteId).FieldValues.Values;

        /// <summary>
        /// Cast by numeric value, so the two enums must keep the same underlying numbers.
        /// </summary>
        public Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint.ListBaseType BaseType => (Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint.ListBaseType)List.BaseType;

        public bool Hidden => List.Hidden;

        public List<IRoleAssignmentAdaptor> RoleAssignments
        {
            get
            {
                var result = new List<IRoleAssignmentAdaptor>();

                foreach (var roleAssignment in List.RoleAssignments)
                {
                    // The Azure AD aware adaptor also receives the site id. The plain one receives
                    // only the role assignment.
                    result.Add(_hasAzureADAwareness ? new AzureADAwareOnlineRoleAssignmentAdaptor(roleAssignment, _siteId) : (IRoleAssignmentAdaptor)new OnlineRoleAssignmentAdaptor(roleAssignment));
                }


                return result;
            }
        }

        /// <summary>
        /// Passing true marks the folder as a list root, and the list Title becomes its parent
        /// display name.
        /// </summary>
        public IFolderAdaptor RootFolder => new OnlineFolderAdaptor(List.RootFolder, Title, true, Blacklist, _hasAzureADAwareness, _siteId);

        public string Title => List.Title;

        public bool IsNullOnServer => List.IsNullOnServer();

        public OnlineListAdaptor(List list, HashSet<String> blacklist, bool hasAzureADAwareness, string siteId)
        {
            List = list;
            Capabilities = CreateObjectCapabilities();
            Blacklist = blacklist;
            _hasAzureADAwareness = hasAzureADAwareness;
            _siteId = siteId;
        }

        /// <summary>
        /// Permission expressions are appended after the required ones only when
        /// folderPermissionsNeeded is true.
        /// </summary>
        public static Expression<Func<List, object>>[] GetPropertiesToLoad(bool folderPermissionsNeeded)
        {
            List<Expression<Func<List, object>>> properties = GetRequiredProperties();

            if (folderPermissionsNeeded)
                properties.AddRange(GetPermissionProperties());

            return properties.ToArray();
        }

        /// <summary>
        /// These nine expressions cover the members read above except RoleAssignments.
        /// RootFolder.Name and ListItemAllFields feed the root folder adaptor.
        /// </summary>
        private static List<Expression<Func<List, object>>> GetRequiredProperties()
        {
            var properties = new List<Expression<Func<List, object>>>()
            {
                l => l.Hidden,
                l => l.BaseType,
                l => l.RootFolder.ServerRelativeUrl,
                l => l.Title,
                l => l.Created,
                l => l.LastItemModifiedDate,
                l => l.ParentWeb.Title,
                l => l.RootFolder.ListItemAllFields,
                l => l.RootFolder.Name
            };

            return properties;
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
    }
}
