/*
 * Wraps the vault's user group operations so that group lookups come from an
 * IMetadataStructureCache and group changes made through this object are copied into it.
 * Initialize stores the vault and captures vault.UserGroupOperations. When the supplied cache also
 * implements IMetadataStructureCacheUpdate, Initialize keeps it a second time under that
 * interface; otherwise that field stays null and writes reach only the vault. Each write calls the
 * vault first and updates the cache only after that call returns, so a call that throws leaves the
 * cache unchanged. Lists and GetUserGroup still come from the vault.
 */
using System;
using MFilesAPI;

namespace SolviVio.MetadataCache
{
    /// <summary>
    /// Metadata cache for vault user group operations.
    /// </summary>
    public abstract class MetadataCacheVaultUserGroupOperations
        : VaultUserGroupOperations
        , IVaultUserGroupOperations
    {
        #region Fields

        /// <summary>
        /// The vault being used.
        /// </summary>
        private Vault vault;

        /// <summary>
        /// The original vault user group operations.
        /// </summary>
        private VaultUserGroupOperations vaultUserGroupOperations;

        /// <summary>
        /// The metadata structure cache to use.
        /// </summary>
        private IMetadataStructureCache metadataStructureCache;

        /// <summary>
        /// The updateable metadata structure cache to use.
        /// </summary>
        private IMetadataStructureCacheUpdate metadataStructureCacheUpdate;

        #endregion

        #region Initialization

        /// <summary>
        /// Initializes the object with the given vault user group operations and metadata structure cache.
        /// </summary>
        /// <param name="vault">The vault being used.</param>
        /// <param name="metadataStructureCache">The metadata structure cache to use.</param>
        public virtual void Initialize(Vault vault, IMetadataStructureCache metadataStructureCache)
        {
            // Both checks run before any field is assigned, so a failed call leaves earlier fields
            // untouched.
            if (null == vault)
                throw new System.ArgumentNullException("vault");
            if (null == metadataStructureCache)
                throw new System.ArgumentNullException("metadataStructureCache");

            // Store objects.
            this.vault = vault;
            // Captured once here, and every vault-side call below uses this reference.
            this.vaultUserGroupOperations = vault.UserGroupOperations;
            this.metadataStructureCache = metadataStructureCache;
            // The as cast yields null instead of throwing when the cache lacks the update
            // interface, which is why each write checks this field before using it.
            this.metadataStructureCacheUpdate = metadataStructureCache as IMetadataStructureCacheUpdate;
        }
        #endregion

        #region Overridden methods

        public virtual UserGroups GetUserGroups()
        {
            return vaultUserGroupOperations.GetUserGroups();
        }

        public virtual KeyNamePairs GetUserGroupList()
        {
            return vaultUserGroupOperations.GetUserGroupList();
        }

        public virtual UserGroup AddUserGroup_DEPRECATED(UserGroup UserGroup)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The vault removal runs first, so if it throws, the group's cache entry is kept.
        /// </summary>
        public virtual void RemoveUserGroupAdmin(int UserGroupID)
        {
            vaultUserGroupOperations.RemoveUserGroupAdmin(UserGroupID);
            if (null != metadataStructureCacheUpdate)
                metadataStructureCacheUpdate.RemoveUserGroup(UserGroupID);
        }

        public virtual void UpdateUserGroup_DEPRECATED(UserGroup UserGroup)
        {
            throw new NotImplementedException();
        }

        public virtual UserGroupsAdmin GetUserGroupsAdmin()
        {
            return vaultUserGroupOperations.GetUserGroupsAdmin();
        }

        /// <summary>
        /// The group returned by the vault is cached, not the argument, so the cached copy holds
        /// what the vault returned rather than what the caller sent.
        /// </summary>
        public virtual UserGroupAdmin AddUserGroupAdmin(UserGroupAdmin UserGroup)
        {
            var userGroup = vaultUserGroupOperations.AddUserGroupAdmin(UserGroup);
            if (null != metadataStructureCacheUpdate)
                metadataStructureCacheUpdate.AddOrUpdateUserGroupAdmin(userGroup);
            return userGroup;
        }

        /// <summary>
        /// The vault call returns nothing, so the caller's own UserGroupAdmin is what gets passed
        /// to the cache.
        /// </summary>
        public virtual void UpdateUserGroupAdmin(UserGroupAdmin UserGroup)
        {
            vaultUserGroupOperations.UpdateUserGroupAdmin(UserGroup);
            if (null != metadataStructureCacheUpdate)
                metadataStructureCacheUpdate.AddOrUpdateUserGroupAdmin(UserGroup);
        }

        /// <summary>
        /// GetUserGroup reads from the vault, while GetUserGroupAdmin below reads from the cache.
        /// </summary>
        public virtual UserGroup GetUserGroup(int UserGroupID)
        {
            return vaultUserGroupOperations.GetUserGroup(UserGroupID);
        }

        public virtual UserGroupAdmin GetUserGroupAdmin(int UserGroupID)
        {
            return metadataStructureCache.GetUserGroupAdmin(vault, UserGroupID);
        }

        public virtual UserGroups GetGroupsOfUserOrGroup(int UserOrGroupID, bool IsGroup)
        {
            return vaultUserGroupOperations.GetGroupsOfUserOrGroup(UserOrGroupID, IsGroup);
        }

        /// <summary>
        /// Alias and GUID lookups return the ID the cache gives for the stored vault.
        /// </summary>
        public virtual int GetUserGroupIDByAlias(string Alias)
        {
            return metadataStructureCache.GetUserGroupIdByAlias(vault, Alias);
        }

        public virtual int GetUserGroupIDByGUID(string UserGroupGUID)
        {
            return metadataStructureCache.GetUserGroupIdByGuid(vault, UserGroupGUID);
        }

        /// <summary>
        /// As in AddUserGroupAdmin, the vault's result is cached, whether the group was added or
        /// undeleted.
        /// </summary>
        public virtual UserGroupAdmin AddOrUndeleteUserGroup(UserGroupAdmin UserGroup)
        {
            var userGroup = vaultUserGroupOperations.AddOrUndeleteUserGroup(UserGroup);
            if (null != metadataStructureCacheUpdate)
                metadataStructureCacheUpdate.AddOrUpdateUserGroupAdmin(userGroup);
            return userGroup;
        }

        /// <summary>
        /// Unlike the other members this one is not virtual, so subclasses cannot replace it.
        /// </summary>
        public UserGroupsAdmin GetUserContainersAdmin()
        {
            return vaultUserGroupOperations.GetUserContainersAdmin();
        }

        #endregion
    }
}
