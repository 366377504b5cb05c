/*
 * Reads user groups from the vault through admin operations. ReadExternalUsersOrUserGroups returns
 * the external subject ids of the user containers whose external repository name equals the
 * connection id. FindInternalUserGroupName looks up the name of one group by its id. The first
 * method logs a failure and returns null, while the second lets errors propagate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;
using CyviRel.Extensibility;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Logging;
using System.Diagnostics.CodeAnalysis;

namespace Mfiles.SharePoint.Connector.Online.VaultAccess
{
    public class UserGroupCollector : IUserGroupCollector
    {
        private readonly IVaultUserGroupOperations _userGroupOperations;

        public UserGroupCollector(IVaultUserGroupOperations userGroupOperations)
        {
            _userGroupOperations = userGroupOperations;
        }

        public IEnumerable<string> ReadExternalUsersOrUserGroups(string connectionId)
        {
            try
            {
                // Cast is lazy and throws during enumeration if a container is not a
                // UserGroupAdmin; ToList runs inside the try, so the catch below turns that into
                // null.
                var externalUsersAndGroups = _userGroupOperations.GetUserContainersAdmin().Cast<UserGroupAdmin>();
                return
                    externalUsersAndGroups?
                        .Where(p => p.ExternalRepositoryName == connectionId)
                        .Select(p => p.ExternalRepositorySubjectID)
                        .ToList();
            }
            catch (Exception e)
            {
                MfLog.Error(e, "Failed to read external users and used groups from vault for connection id: " + connectionId);
                // Null signals a read failure and is distinct from an empty list, which means no
                // container matched.
                return null;
            }
        }

        public string FindInternalUserGroupName(int groupId)
        {
            var internalUserGroup = _userGroupOperations.GetUserGroup(groupId);
            // Gives null when the vault returns no group object.
            return internalUserGroup?.Name;
        }
    }
}
