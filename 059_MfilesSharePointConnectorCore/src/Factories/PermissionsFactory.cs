/*
 * Translates the SharePoint role assignments of an item or folder into permission entries, one for
 * each resolvable member, and appends a fixed site-collection-administrators group holding every
 * permission. Objects get See, Read, Edit, Delete and ChangePermissions; folders get only See and
 * Read. Members are resolved through the role-assignment adaptor with the site's AAD object id
 * lookup and the optional domain. Assignments that the adaptor flags for ignoring, which depends
 * on the sharing-link setting, are skipped.
 */
namespace Mfiles.SharePoint.Connector.Core.Factories
{
    using ConnectorOperations;
    using CyviRel.Extensibility.ExternalRepositories;
    using Adaptors.SharePoint;
    using System;

    public class PermissionsFactory : IPermissionsFactory
    {
        public const string SiteAdminGroupId = "__SITE_ADMINS__";
        public const string SiteAdminGroupTitle = "Site Collection Administrators";

        /// <summary>
        /// Built once per factory, and the same instances are appended to every collection
        /// returned, so changing one would affect every result.
        /// </summary>
        private readonly FolderPermissions _siteAdminGroupFolderPermissions;
        private readonly ObjectPermissions _siteAdminGroupObjectPermissions;
        private readonly bool _disableSharingLink;
        private readonly string _domain;
        private Func<int, string> _getAadObjectIdByPrincipalIdOnSite;

        public PermissionsFactory(bool disableSharingLink, string domain, Func<int, string> getAadObjectIdByPrincipalIdOnSite)
        {
            // Every permission on the admin group is granted, and the folder entry is derived from
            // that object entry.
            UserGroupSubject siteAdministrationGroup = Subject.Group(SiteAdminGroupId, SiteAdminGroupTitle);
            _siteAdminGroupObjectPermissions = new ObjectPermissions(siteAdministrationGroup);
            _siteAdminGroupObjectPermissions.SetAllPermissions(PermissionType.Granted);
            _siteAdminGroupFolderPermissions = new FolderPermissions(_siteAdminGroupObjectPermissions);
            _disableSharingLink = disableSharingLink;
            _getAadObjectIdByPrincipalIdOnSite = getAadObjectIdByPrincipalIdOnSite;
            _domain = domain;
        }

        public FolderPermissionsCollection CollectFolderPermissions(IPermissionHolder item)
        {
            // Entries follow the order of the item's role assignments, and the admin group entry
            // is always appended last.
            var permissions = new FolderPermissionsCollection();

            foreach (IRoleAssignmentAdaptor roleAssignment in item.RoleAssignments)
            {
                // The skip happens before member resolution, so ignored assignments never trigger
                // the AAD object id lookup.
                if (roleAssignment.ShouldBeIgnored(_disableSharingLink))
                    continue;

                // Assignments whose member yields no subject come back null and are left out.
                FolderPermissions objectPermissions = CollectFolderPermissionsForSpecificRole(roleAssignment);
                if(objectPermissions != null)
                    permissions.Add(objectPermissions);
            }

            permissions.Add(_siteAdminGroupFolderPermissions); // Explicitly include the group with all permissions, this might be redundant but it can exist.

            if(permissions.Count == 0)
            {
                permissions = null;
            }

            return permissions;
        }

        public ObjectPermissionsCollection CollectObjectPermissions(IPermissionHolder item)
        {
            var permissions = new ObjectPermissionsCollection();

            foreach (IRoleAssignmentAdaptor roleAssignment in item.RoleAssignments)
            {
                if (roleAssignment.ShouldBeIgnored(_disableSharingLink))
                    continue;

                ObjectPermissions objectPermissions = CollectObjectPermissionsForSpecificRole(roleAssignment); 
                if (objectPermissions != null)
                    permissions.Add(objectPermissions);
            }

            permissions.Add(_siteAdminGroupObjectPermissions); // Explicitly include the group with all permissions, this might be redundant but it can exist.

            if (permissions.Count == 0)
            {
                permissions = null;
            }

            return permissions;
        }

        private FolderPermissions CollectFolderPermissionsForSpecificRole(IRoleAssignmentAdaptor roleAssignment)
        {
            // A missing member and a member without a subject both end in null through this chain.
            var subject = roleAssignment.GetMember(_getAadObjectIdByPrincipalIdOnSite)?.GetSubject(_domain);
            if(subject == null)
            {
                return null;
            }

            var permissions = new FolderPermissions(subject);
            // Grants accumulate across all bound role definitions and are never revoked. A member
            // whose roles give ViewListItems and OpenItems separately still gets both See and
            // Read; rights not granted keep the FolderPermissions default.
            foreach (IRoleDefinitionAdaptor roleDefinition in roleAssignment.RoleDefinitionBindings)
            {
                var basePermissions = roleDefinition.BasePermissions;
                if (basePermissions.Has(PermissionKind.ViewListItems))
                {
                    permissions.See = PermissionType.Granted;
                }
                if (basePermissions.Has(PermissionKind.OpenItems))
                {
                    permissions.Read = PermissionType.Granted;
                }
            }

            return permissions;
        }

        private ObjectPermissions CollectObjectPermissionsForSpecificRole(IRoleAssignmentAdaptor roleAssignment)
        {
            var subject = roleAssignment.GetMember(_getAadObjectIdByPrincipalIdOnSite)?.GetSubject(_domain);
            if (subject == null)
            {
                return null;
            }

            var permissions = new ObjectPermissions(subject);
            // The same union rule as for folders applies here, over five rights. For example, one
            // role with ViewListItems plus another with OpenItems and EditListItems yield See,
            // Read and Edit granted, while Delete and ChangePermissions keep their default.
            foreach (IRoleDefinitionAdaptor roleDefinition in roleAssignment.RoleDefinitionBindings)
            {
                var basePermissions = roleDefinition.BasePermissions;
                if (basePermissions.Has(PermissionKind.ViewListItems))
                {
                    permissions.See = PermissionType.Granted;
                }
                if (basePermissions.Has(PermissionKind.OpenItems))
                {
                    permissions.Read = PermissionType.Granted;
                }
                if (basePermissions.Has(PermissionKind.EditListItems))
                {
                    permissions.Edit = PermissionType.Granted;
                }
                if (basePermissions.Has(PermissionKind.DeleteListItems))
                {
                    permissions.Delete = PermissionType.Granted;
                }
                if (basePermissions.Has(PermissionKind.ManagePermissions))
                {
                    permissions.ChangePermissions = PermissionType.Granted;
                }
            }

            return permissions;
        }
    }
}
