/*
 * Wraps the vault's user account operations so that single-user lookups come from an
 * IMetadataStructureCache and account changes made through this object are copied into it.
 * Initialize must run first. It stores the vault, captures vault.UserOperations and keeps the
 * cache as IMetadataStructureCacheUpdate when the cache implements that interface. Otherwise that
 * field stays null, and writes then update only the vault. Each write calls the vault before the
 * cache, so a failed vault call leaves the cache alone. Listing calls and GetLoginAccountOfUserEx
 * go straight to the vault.
 */
using System;
using MFilesAPI;

namespace SolviVio.MetadataCache
{
    /// <summary>
    /// Metadata cache for vault user operations.
    /// </summary>
    public abstract class MetadataCacheVaultUserOperations
        : VaultUserOperations
        , IVaultUserOperations
    {
        #region Fields

        /// <summary>
        /// The vault being used.
        /// </summary>
        private Vault vault;

        /// <summary>
        /// The original vault user operations.
        /// </summary>
        private VaultUserOperations vaultUserOperations;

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
        /// Initializes the object with the given vault user operations and metadata structure cache.
        /// </summary>
        /// <param name="vault">The vault being used.</param>
        /// <param name="metadataStructureCache">The metadata structure cache to use.</param>
        public virtual void Initialize(Vault vault, IMetadataStructureCache metadataStructureCache)
        {
            // Both checks come before any assignment, so a failed call changes no field.
            if (null == vault)
                throw new System.ArgumentNullException("vault");
            if (null == metadataStructureCache)
                throw new System.ArgumentNullException("metadataStructureCache");

            // Store objects.
            this.vault = vault;
            this.vaultUserOperations = vault.UserOperations;
            this.metadataStructureCache = metadataStructureCache;
            // A cache without the update interface gives null here, which turns off every cache
            // write below.
            this.metadataStructureCacheUpdate = metadataStructureCache as IMetadataStructureCacheUpdate;
        }
        #endregion

        #region Overridden methods

        public virtual UserAccount AddOrUndeleteUserAccount(UserAccount User)
        {
            // The account returned by the vault is cached, not the one passed in.
            UserAccount user = vaultUserOperations.AddOrUndeleteUserAccount(User);
            if (null != metadataStructureCacheUpdate)
                metadataStructureCacheUpdate.AddOrUpdateUserAccount(user);
            return user;
        }

        public virtual UserAccount AddUserAccount(UserAccount User)
        {
            var user = vaultUserOperations.AddUserAccount(User);
            if (null != metadataStructureCacheUpdate)
                metadataStructureCacheUpdate.AddOrUpdateUserAccount(user);
            return user;
        }

        public virtual int AddUserAccount_DEPRECATED(UserAccount User)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Makes two cache reads. The user account read by ID supplies LoginName, and the login is
        /// then looked up by both the user ID and that name. A null user from the cache would throw
        /// here before the second read.
        /// </summary>
        public virtual LoginAccount GetLoginAccountOfUser(int UserID)
        {
            var user = metadataStructureCache.GetUser(vault, UserID);
            return metadataStructureCache.GetLogin(vault, UserID, user.LoginName);
        }

        public virtual LoginAccounts GetLoginAccounts()
        {
            return vaultUserOperations.GetLoginAccounts();
        }

        /// <summary>
        /// Not virtual. The undeleted account returned by the vault is what gets cached.
        /// </summary>
        public UserAccount UndeleteUserAccountByGUID(string UserAccountGUIDToUndelete, UserAccount User)
        {
            UserAccount user = vaultUserOperations.UndeleteUserAccountByGUID(UserAccountGUIDToUndelete, User);
            if (null != metadataStructureCacheUpdate)
                metadataStructureCacheUpdate.AddOrUpdateUserAccount(user);
            return user;
        }

        /// <summary>
        /// Single accounts come from the cache, while GetUserAccounts and GetUserList below ask the
        /// vault.
        /// </summary>
        public virtual UserAccount GetUserAccount(int UserID)
        {
            return metadataStructureCache.GetUser(vault, UserID);
        }

        public virtual UserAccounts GetUserAccounts()
        {
            return vaultUserOperations.GetUserAccounts();
        }

        public virtual int GetUserIDByGUID(string UserGUID)
        {
            return metadataStructureCache.GetUserIdByGuid(vault, UserGUID);
        }

        public virtual KeyNamePairs GetUserList()
        {
            return vaultUserOperations.GetUserList();
        }

        /// <summary>
        /// The vault call returns nothing, so the caller's own UserAccount is cached as passed in.
        /// </summary>
        public virtual void ModifyUserAccount(UserAccount User)
        {
            vaultUserOperations.ModifyUserAccount(User);
            if (null != metadataStructureCacheUpdate)
                metadataStructureCacheUpdate.AddOrUpdateUserAccount(User);
        }

        /// <summary>
        /// The cache entry is removed only after the vault removal returns without an exception.
        /// </summary>
        public virtual void RemoveUserAccount(int UserID)
        {
            vaultUserOperations.RemoveUserAccount(UserID);
            if (null != metadataStructureCacheUpdate)
                metadataStructureCacheUpdate.RemoveUserAccount(UserID);
        }

        /// <summary>
        /// Unlike GetLoginAccountOfUser, this variant skips the cache and is not virtual.
        /// </summary>
        public LoginAccount GetLoginAccountOfUserEx(int UserID, ResolveLoginAccount ResolveLoginAccount)
        {
            return vaultUserOperations.GetLoginAccountOfUserEx(UserID, ResolveLoginAccount);
        }

        #endregion
    }
}
