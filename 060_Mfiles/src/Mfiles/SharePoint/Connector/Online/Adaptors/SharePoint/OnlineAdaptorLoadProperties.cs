using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Microsoft.SharePoint.Client;

namespace Mfiles.SharePoint.Connector.Online.Adaptors.SharePoint
{
    // The load halves of the online adaptors: the permission, child and membership properties each
    // adaptor asks the client context to load with the object.

    internal partial class OnlineFileAdaptor
    {
        /// <summary>
        /// HasUniqueRoleAssignments tells whether the file inherits its permissions. Members and
        /// role bindings are loaded in the same request. CSOM throws when a property that was not
        /// loaded is read.
        /// </summary>
        private static List<Expression<Func<File, object>>> GetPermissionProperties()
        {
            return new List<Expression<Func<File, object>>>
            {
                f => f.ListItemAllFields.HasUniqueRoleAssignments,
                f => f.ListItemAllFields.RoleAssignments,
                f => f.ListItemAllFields.RoleAssignments.Include(r => r.Member, r => r.RoleDefinitionBindings)
            };
        }
    }

    internal partial class OnlineFolderAdaptor
    {
        private static List<Expression<Func<Folder, object>>> GetPermissionProperties()
        {
            return new List<Expression<Func<Folder, object>>>
            {
                fo => fo.ListItemAllFields.HasUniqueRoleAssignments,
                fo => fo.ListItemAllFields.RoleAssignments.Include(r => r.Member, r => r.RoleDefinitionBindings)
            };
        }

        /// <summary>
        /// The subfolders and files with the properties their adaptors read; the permissions of the
        /// children only when asked for.
        /// </summary>
        private static List<Expression<Func<Folder, object>>> GetChildProperties(bool folderPermissionsNeeded, bool objectPermissionsNeeded, bool isListFolder, HashSet<string> blacklist)
        {
            // These are the properties loaded for each child. Reading any other child property
            // throws as not initialized.
            var result = new List<Expression<Func<Folder, object>>>
            {
                fo => fo.Folders.Include(c => c.Name, c => c.ServerRelativeUrl, c => c.TimeCreated, c => c.TimeLastModified, c => c.ListItemAllFields),
                fo => fo.Files.Include(c => c.Name, c => c.ServerRelativeUrl, c => c.TimeCreated, c => c.TimeLastModified, c => c.Length, c => c.Title,
                    c => c.CheckOutType, c => c.CheckedOutByUser, c => c.ListItemAllFields)
            };

            // Without this flag, the subfolders' role assignments stay unloaded and reading them
            // throws.
            if (folderPermissionsNeeded)
                result.Add(fo => fo.Folders.Include(c => c.ListItemAllFields.RoleAssignments.Include(r => r.Member, r => r.RoleDefinitionBindings)));

            // The same applies to the files; their permissions hang on their list items.
            if (objectPermissionsNeeded)
                result.Add(fo => fo.Files.Include(c => c.ListItemAllFields.RoleAssignments.Include(r => r.Member, r => r.RoleDefinitionBindings)));

            return result;
        }
    }

    internal partial class OnlineListAdaptor
    {
        private static List<Expression<Func<List, object>>> GetPermissionProperties()
        {
            return new List<Expression<Func<List, object>>>
            {
                l => l.HasUniqueRoleAssignments,
                l => l.RoleAssignments.Include(r => r.Member, r => r.RoleDefinitionBindings)
            };
        }
    }

    internal partial class OnlineWebAdaptor
    {
        private static List<Expression<Func<Web, object>>> GetPermissionProperties()
        {
            return new List<Expression<Func<Web, object>>>
            {
                w => w.HasUniqueRoleAssignments,
                w => w.RoleAssignments.Include(r => r.Member, r => r.RoleDefinitionBindings)
            };
        }

        /// <summary>The lists of the web with the properties the list adaptors read.</summary>
        private static List<Expression<Func<Web, object>>> GetChildProperties(bool folderPermissionsNeeded, HashSet<string> blacklist)
        {
            var result = new List<Expression<Func<Web, object>>>
            {
                w => w.Lists.Include(l => l.Title, l => l.Hidden, l => l.BaseType, l => l.Created, l => l.LastItemModifiedDate, l => l.RootFolder)
            };

            // The lists' role assignments are loaded only on request. Otherwise reading them
            // throws.
            if (folderPermissionsNeeded)
                result.Add(w => w.Lists.Include(l => l.RoleAssignments.Include(r => r.Member, r => r.RoleDefinitionBindings)));

            return result;
        }
    }

    internal partial class OnlinePrincipalAdaptor
    {
        private static List<Expression<Func<User, object>>> GetGroupMembershipProperties()
        {
            return new List<Expression<Func<User, object>>>
            {
                u => u.Groups.Include(g => g.Id, g => g.Title, g => g.LoginName, g => g.PrincipalType)
            };
        }

        private static List<Expression<Func<Group, object>>> GetGroupMemberProperties()
        {
            return new List<Expression<Func<Group, object>>>
            {
                g => g.Users.Include(u => u.Id, u => u.Title, u => u.LoginName, u => u.Email, u => u.PrincipalType)
            };
        }
    }
}

namespace Mfiles.SharePoint.Connector.Online.Adaptors.AzureADAwareSharePoint
{
    internal partial class AzureADAwareOnlinePrincipalAdaptor
    {
        private static List<Expression<Func<User, object>>> GetGroupMembershipProperties()
        {
            return new List<Expression<Func<User, object>>>
            {
                u => u.Groups.Include(g => g.Id, g => g.Title, g => g.LoginName, g => g.PrincipalType)
            };
        }

        private static List<Expression<Func<Group, object>>> GetGroupMemberProperties()
        {
            return new List<Expression<Func<Group, object>>>
            {
                g => g.Users.Include(u => u.Id, u => u.Title, u => u.LoginName, u => u.Email, u => u.PrincipalType, u => u.AadObjectId)
            };
        }
    }
}
