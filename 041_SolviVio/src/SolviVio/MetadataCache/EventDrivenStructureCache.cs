/*
 * Keeps in-memory lookups of vault user accounts, user groups with their aliases, and login
 * accounts, filled once by Create and then kept current through the AddOrUpdate and Remove
 * methods. Create reads all users, groups and logins from the vault. Lookups by ID or login name
 * read only the dictionaries and never call the vault. Alias and GUID lookups ask the vault on a
 * miss and store the answer for later calls. Login names are lowercased on every read and write,
 * so matching ignores case, and both GUID maps start empty and fill only through those vault
 * lookups.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using SolviVio.Common;
using MFilesAPI;
using SolviVio.Resources;

namespace SolviVio.MetadataCache
{
    internal class EventDrivenStructureCache
    {
        private ConcurrentDictionary<int, UserAccount> UsersCache { get; }
        private ConcurrentDictionary<Guid, int> UserIdByGuid { get; }
        private ConcurrentDictionary<int, UserGroupAdmin> UserGroupAdminCache { get; }
        /// <summary>
        /// Maps a semantic alias to its group ID; an alias that two groups claimed at load time is
        /// absent, so its lookup goes to the vault.
        /// </summary>
        private ConcurrentDictionary<string, int> UserGroupIdByAlias { get; }
        private ConcurrentDictionary<Guid, int> UserGroupIdByGuid { get; }
        private ConcurrentDictionary<string, LoginAccount> LoginsCache { get; }

        internal static EventDrivenStructureCache Create(IVault vault)
        {
            List<string> duplicates = new List<string>();
            ConcurrentDictionary<int, UserAccount> usersCache = new ConcurrentDictionary<int, UserAccount>();
            foreach (var userAccount in vault.UserOperations.GetUserAccounts())
            {
                // A user ID returned twice by the vault stops construction with an exception
                // instead of silently keeping one account.
                if (!usersCache.TryAdd(userAccount.ID, userAccount))
                    throw new ApplicationException(TextResources.AlreadyExists);
            }
            
            ConcurrentDictionary<int, UserGroupAdmin> userGroupAdminCache = new ConcurrentDictionary<int, UserGroupAdmin>();
            ConcurrentDictionary<string, int> userGroupIdByAlias = new ConcurrentDictionary<string, int>();
            foreach (var userGroup in vault.UserGroupOperations.GetUserGroupsAdmin())
            {
                if (!userGroupAdminCache.TryAdd(userGroup.UserGroup.ID, userGroup))
                    throw new ApplicationException(TextResources.AlreadyExists);
                
                foreach (var userGroupAlias in userGroup.SemanticAliases.ToAliasArray())
                {
                    // An alias collision is only recorded rather than thrown, because several
                    // groups may legitimately carry the same alias.
                    if (!userGroupIdByAlias.TryAdd(userGroupAlias, userGroup.UserGroup.ID))
                    {
                        duplicates.Add(userGroupAlias);
                    }
                }
            }

            // Need to do this after the iteration due to the way that
            // GetUserGroupIdByAlias works.
            foreach (var alias in duplicates)
            {
                int dummy;
                // Every colliding alias is dropped entirely, not left with the first group. For
                // example, if groups 5 and 9 both have alias "x", "x" maps to 5 until here, then
                // is removed, so GetUserGroupIdByAlias resolves it through the vault. An alias
                // shared by three groups appears twice in the list, and the second TryRemove
                // simply returns false.
                userGroupIdByAlias.TryRemove(alias, out dummy);
            }

            duplicates.Clear();

            ConcurrentDictionary<string, LoginAccount> loginsCache = new ConcurrentDictionary<string, LoginAccount>();
            LoginAccounts accounts;
            try
            {
                accounts = vault.UserOperations.GetLoginAccounts();
            }
            catch (Exception e)
            {
                // Only an access-denied error is tolerated; any other failure propagates out of
                // Create.
                if (!e.IsMFilesAccessDeniedError())
                    throw;
                // An empty collection lets the cache be built without logins, so TryGetLogin
                // returns false for every name.
                accounts = new LoginAccountsClass();
            }

            foreach (var login in accounts)
            {
                // Keys are lowercased, so two account names that differ only in case count as
                // duplicates and throw.
                if (!loginsCache.TryAdd(login.AccountName.ToLowerInvariant(), login))
                    throw new ApplicationException(TextResources.AlreadyExists);
            }

            return new EventDrivenStructureCache(usersCache, new ConcurrentDictionary<Guid, int>(), userGroupAdminCache,
                userGroupIdByAlias, new ConcurrentDictionary<Guid, int>(), loginsCache);
        }

        private EventDrivenStructureCache(ConcurrentDictionary<int, UserAccount> usersCache, ConcurrentDictionary<Guid, int> userIdByGuid, ConcurrentDictionary<int, UserGroupAdmin> userGroupAdminCache, ConcurrentDictionary<string, int> userGroupIdByAlias, ConcurrentDictionary<Guid, int> userGroupIdByGuid, ConcurrentDictionary<string, LoginAccount> loginsCache)
        {
            UsersCache = usersCache;
            UserIdByGuid = userIdByGuid;
            UserGroupAdminCache = userGroupAdminCache;
            UserGroupIdByAlias = userGroupIdByAlias;
            UserGroupIdByGuid = userGroupIdByGuid;
            LoginsCache = loginsCache;
        }

        internal bool TryGetUserGroupAdmin(Vault vault, int groupId, out UserGroupAdmin userGroup)
        {
            return UserGroupAdminCache.TryGetValue(groupId, out userGroup);
        }

        internal int GetUserGroupIdByAlias(Vault vault, string alias)
        {
            // A miss calls the vault once and stores the returned ID, so later calls for the same
            // alias skip the vault until RemoveUserGroup clears it.
            return UserGroupIdByAlias.GetOrAdd(alias, key => vault.UserGroupOperations.GetUserGroupIDByAlias(key));
        }

        internal int GetUserGroupIdByGuid(Vault vault, string guid)
        {
            // Parsing normalises the key, so different spellings of one GUID share an entry. The
            // vault receives the braced "B" form, and a malformed string throws FormatException
            // before any lookup.
            return UserGroupIdByGuid.GetOrAdd(Guid.Parse(guid), key => vault.UserGroupOperations.GetUserGroupIDByGUID(key.ToString("B")));
        }
        
        internal bool TryGetUser(Vault vault, int userId, out UserAccount user)
        {
            return UsersCache.TryGetValue(userId, out user);
        }

        internal int GetUserIdByGuid(Vault vault, string guid)
        {
            return UserIdByGuid.GetOrAdd(Guid.Parse(guid), key => vault.UserOperations.GetUserIDByGUID(key.ToString("B")));
        }

        internal bool TryGetLogin(Vault vault, int userId, string accountName, out LoginAccount loginAccount)
        {
            // The account name is lowercased the same way as at load, so "User" and "user" find
            // the same entry.
            return LoginsCache.TryGetValue(accountName.ToLowerInvariant(), out loginAccount);
        }

        internal void AddOrUpdateUserAccount(UserAccount userAccount)
        {
            UsersCache.AddOrUpdate(userAccount.ID, userAccount, (key, oldValue) => userAccount);
        }

	    internal void RemoveUserAccount(int userAccountId)
	    {
		    UserAccount user;
		    UsersCache.TryRemove(userAccountId, out user);
	    }

	    internal void AddOrUpdateUserGroupAdmin(UserGroupAdmin userGroup)
        {
            UserGroupAdminCache.AddOrUpdate(userGroup.UserGroup.ID, userGroup, (key, oldValue) => userGroup);
            foreach (var userGroupAlias in userGroup.SemanticAliases.ToAliasArray())
            {
                // Each alias on the group is pointed at this group's ID, overwriting any earlier
                // group that held it.
                UserGroupIdByAlias.AddOrUpdate(userGroupAlias, userGroup.UserGroup.ID, (key, oldValue) => userGroup.UserGroup.ID);
            }
        }

        internal void RemoveUserGroup(int userGroupId)
        {
            UserGroupAdmin userGroup;
            UserGroupAdminCache.TryRemove(userGroupId, out userGroup);
            
            // ConcurrentDictionary tolerates removal while enumerating, so every alias whose value
            // is this ID is dropped in one pass.
            foreach (var keyValuePair in UserGroupIdByAlias.Where(kvp => kvp.Value == userGroupId))
            {
                int id;
                UserGroupIdByAlias.TryRemove(keyValuePair.Key, out id);
            }
        }

        internal void AddOrUpdateLoginAccount(LoginAccount loginAccount)
        {
            LoginsCache.AddOrUpdate(
                    loginAccount.AccountName.ToLowerInvariant(),
                    loginAccount,
                    (key, oldValue) => loginAccount
                );
        }

        internal void RemoveLoginAccount(string accountName)
        {
            LoginAccount loginAccount;
            LoginsCache.TryRemove(accountName.ToLowerInvariant(), out loginAccount);
        }
    }
}
