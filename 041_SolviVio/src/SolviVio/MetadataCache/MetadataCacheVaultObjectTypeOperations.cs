/*
 * Serves single object type lookups from an IMetadataStructureCache and hands everything else to
 * the vault's own object type operations. Initialize must run first. It stores the vault and
 * captures vault.ObjectTypeOperations, and every member reads those fields, so a call made before
 * it fails with a NullReferenceException. Lookups by ID, alias and GUID go to the cache, always
 * passing the stored vault. The full lists, the built-in lookup and all add, update, remove and
 * refresh calls go to the captured vault operations, and none of them touches the cache.
 */
using System;
using MFilesAPI;

namespace SolviVio.MetadataCache
{
    /// <summary>
    /// Metadata cache for vault object type operations.
    /// </summary>
    public abstract class MetadataCacheVaultObjectTypeOperations
        : VaultObjectTypeOperations
        , IVaultObjectTypeOperations
    {
        #region Fields

        /// <summary>
        /// The vault being used.
        /// </summary>
        private Vault vault;

        /// <summary>
        /// The original vault object type operations.
        /// </summary>
        private VaultObjectTypeOperations vaultObjectTypeOperations;

        /// <summary>
        /// The metadata structure cache to use.
        /// </summary>
        private IMetadataStructureCache metadataStructureCache;

        #endregion

        #region Initialization

        /// <summary>
        /// Initializes the object with the given vault object type operations and metadata structure cache.
        /// </summary>
        /// <param name="vault">The vault being used.</param>
        /// <param name="metadataStructureCache">The metadata structure cache to use.</param>
        public virtual void Initialize(Vault vault, IMetadataStructureCache metadataStructureCache)
        {
            // Both checks run before any field is assigned, so a call that throws leaves the
            // fields from an earlier Initialize in place.
            if (null == vault)
                throw new System.ArgumentNullException("vault");
            if (null == metadataStructureCache)
                throw new System.ArgumentNullException("metadataStructureCache");

            // Store objects.
            this.vault = vault;
            // The vault's operations object is read once here, and later calls use this captured
            // reference rather than reading vault.ObjectTypeOperations again.
            this.vaultObjectTypeOperations = vault.ObjectTypeOperations;
            this.metadataStructureCache = metadataStructureCache;
        }
        #endregion

        #region Overridden methods

        /// <summary>
        /// The new type is created in the vault only; nothing here passes it to the cache.
        /// </summary>
        public virtual ObjTypeAdmin AddObjectTypeAdmin(ObjTypeAdmin objectType)
        {
            return vaultObjectTypeOperations.AddObjectTypeAdmin(objectType);
        }

        /// <summary>
        /// Built-in types are looked up through the vault rather than the cache.
        /// </summary>
        public virtual ObjType GetBuiltInObjectType(MFBuiltInObjectType objectType)
        {
            return vaultObjectTypeOperations.GetBuiltInObjectType(objectType);
        }

        /// <summary>
        /// Takes the cached ObjTypeAdmin and returns its ObjectType part, so this method and
        /// GetObjectTypeAdmin share one cache lookup; a null from the cache surfaces here as a
        /// NullReferenceException.
        /// </summary>
        public virtual ObjType GetObjectType(int objectType)
        {
            return metadataStructureCache.GetObjectTypeAdmin(vault, objectType).ObjectType;
        }

        public virtual ObjTypeAdmin GetObjectTypeAdmin(int objectType)
        {
            return metadataStructureCache.GetObjectTypeAdmin(vault, objectType);
        }

        /// <summary>
        /// Alias and GUID lookups return only the ID the cache gives back, and whatever the cache
        /// does with an unknown alias or GUID reaches the caller unchanged.
        /// </summary>
        public virtual int GetObjectTypeIDByAlias(string alias)
        {
            return metadataStructureCache.GetObjectTypeIdByAlias(vault, alias);
        }

        public virtual int GetObjectTypeIDByGUID(string objectTypeGuid)
        {
            return metadataStructureCache.GetObjectTypeIdByGuid(vault, objectTypeGuid);
        }

        /// <summary>
        /// This method and the three plugin methods below are not virtual, unlike the other
        /// members, so a subclass cannot override them.
        /// </summary>
        public ObjTypeAdmin RefreshExternalObjectTypeColumnMappingsAdmin(ObjTypeAdmin ObjectType)
        {
            return vaultObjectTypeOperations.RefreshExternalObjectTypeColumnMappingsAdmin(ObjectType);
        }

        /// <summary>
        /// Listing all types skips the cache and asks the vault on each call.
        /// </summary>
        public virtual ObjTypes GetObjectTypes()
        {
            return vaultObjectTypeOperations.GetObjectTypes();
        }

        public virtual ObjTypesAdmin GetObjectTypesAdmin()
        {
            return vaultObjectTypeOperations.GetObjectTypesAdmin();
        }

        /// <summary>
        /// The refresh runs against the vault only, and cached entries for the type are left as
        /// they are.
        /// </summary>
        public virtual void RefreshExternalObjectType(int objectType, MFExternalDBRefreshType refreshType)
        {
            vaultObjectTypeOperations.RefreshExternalObjectType(objectType, refreshType);
        }

        public virtual void RemoveObjectTypeAdmin(int objectTypeID)
        {
            vaultObjectTypeOperations.RemoveObjectTypeAdmin(objectTypeID);
        }

        public virtual ObjTypeAdmin UpdateObjectTypeAdmin(ObjTypeAdmin objectType)
        {
            return vaultObjectTypeOperations.UpdateObjectTypeAdmin(objectType);
        }

        public virtual ObjTypeAdmin UpdateObjectTypeWithAutomaticPermissionsAdmin(ObjTypeAdmin objectType, bool automaticPermissionsForcedActive = false)
        {
            return vaultObjectTypeOperations.UpdateObjectTypeWithAutomaticPermissionsAdmin(objectType, automaticPermissionsForcedActive);
        }

        public ExternalObjectTypePluginInfos GetExternalObjectTypePluginInfosAdmin()
        {
            return vaultObjectTypeOperations.GetExternalObjectTypePluginInfosAdmin();
        }

        public string GetExternalObjectTypePluginConfigurationInfoAdmin(string PluginGUID, int ObjectTypeID)
        {
            return vaultObjectTypeOperations.GetExternalObjectTypePluginConfigurationInfoAdmin(PluginGUID, ObjectTypeID);
        }

        public string GetExternalObjectTypePluginConfigurationDomainIdAdmin(string PluginGUID, int ObjectTypeID)
        {
            return vaultObjectTypeOperations.GetExternalObjectTypePluginConfigurationDomainIdAdmin(PluginGUID, ObjectTypeID);
        }

        #endregion
    }
}
