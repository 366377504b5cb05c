/*
 * Serves property definition lookups from an IMetadataStructureCache and passes listing, add,
 * update, remove and recalculation calls to the vault's own property definition operations.
 * Initialize has to be called before anything else, since it stores the vault and captures
 * vault.PropertyDefOperations, which every member relies on. Each lookup of one definition's data,
 * built-in ones included, goes through the cache's GetPropertyDefAdmin keyed by the stored vault,
 * and the PropertyDef variants return the PropertyDef part of that result. No write made through
 * this class updates the cache.
 */
using System;
using MFilesAPI;

namespace SolviVio.MetadataCache
{
    /// <summary>
    /// Metadata cache for vault property definition operations.
    /// </summary>
    public abstract class MetadataCacheVaultPropertyDefOperations
        : VaultPropertyDefOperations
        , IVaultPropertyDefOperations
    {
        #region Fields

        /// <summary>
        /// The vault being used.
        /// </summary>
        private Vault vault;

        /// <summary>
        /// The original vault property definition operations.
        /// </summary>
        private VaultPropertyDefOperations vaultPropertyDefOperations;

        /// <summary>
        /// The metadata structure cache to use.
        /// </summary>
        private IMetadataStructureCache metadataStructureCache;

        #endregion

        #region Initialization

        /// <summary>
        /// Initializes the object with the given vault property definition operations and metadata structure cache.
        /// </summary>
        /// <param name="vault">The vault being used.</param>
        /// <param name="metadataStructureCache">The metadata structure cache to use.</param>
        public virtual void Initialize(Vault vault, IMetadataStructureCache metadataStructureCache)
        {
            // Both arguments are checked before any field is set, so a failed call keeps the
            // fields from an earlier initialization.
            if (null == vault)
                throw new System.ArgumentNullException("vault");
            if (null == metadataStructureCache)
                throw new System.ArgumentNullException("metadataStructureCache");

            // Store objects.
            this.vault = vault;
            // Captured once; later calls use this reference rather than reading
            // vault.PropertyDefOperations again.
            this.vaultPropertyDefOperations = vault.PropertyDefOperations;
            this.metadataStructureCache = metadataStructureCache;
        }
        #endregion

        #region Overridden methods

        /// <summary>
        /// The optional resetLastUsedValue is forwarded as given, null included.
        /// </summary>
        public virtual PropertyDefAdmin AddPropertyDefAdmin(PropertyDefAdmin propertyDefAdmin, TypedValue resetLastUsedValue = null)
        {
            return vaultPropertyDefOperations.AddPropertyDefAdmin(propertyDefAdmin, resetLastUsedValue);
        }

        /// <summary>
        /// The enum value is cast to its integer and used as the ID in the same cache lookup as
        /// GetPropertyDef, so built-in and custom definitions are read the same way.
        /// </summary>
        public virtual PropertyDef GetBuiltInPropertyDef(MFBuiltInPropertyDef propertyDefType)
        {
            return metadataStructureCache.GetPropertyDefAdmin(vault, (int)propertyDefType).PropertyDef;
        }

        /// <summary>
        /// Returns the PropertyDef part of the cached PropertyDefAdmin; a null from the cache would
        /// throw a NullReferenceException here.
        /// </summary>
        public virtual PropertyDef GetPropertyDef(int propertyDef)
        {
            return metadataStructureCache.GetPropertyDefAdmin(vault, propertyDef).PropertyDef;
        }

        public virtual PropertyDefAdmin GetPropertyDefAdmin(int propertyDef)
        {
            return metadataStructureCache.GetPropertyDefAdmin(vault, propertyDef);
        }

        public virtual int GetPropertyDefIDByAlias(string alias)
        {
            return metadataStructureCache.GetPropertyDefIdByAlias(vault, alias);
        }

        public virtual int GetPropertyDefIDByGUID(string propertyDefGuid)
        {
            return metadataStructureCache.GetPropertyDefIdByGuid(vault, propertyDefGuid);
        }

        /// <summary>
        /// Full lists skip the cache and are fetched from the vault on each call.
        /// </summary>
        public virtual PropertyDefs GetPropertyDefs()
        {
            return vaultPropertyDefOperations.GetPropertyDefs();
        }

        public virtual PropertyDefsAdmin GetPropertyDefsAdmin()
        {
            return vaultPropertyDefOperations.GetPropertyDefsAdmin();
        }

        /// <summary>
        /// All five arguments, defaults included, reach the vault unchanged, and the cache's entry
        /// for the removed definition is not touched here.
        /// </summary>
        public virtual void RemovePropertyDefAdmin(int propertyDef, bool copyToAnotherPropertyDef = false, int targetPropertyDef = 0, bool append = false, bool deleteFromClassesIfNecessary = false)
        {
            vaultPropertyDefOperations.RemovePropertyDefAdmin(propertyDef, copyToAnotherPropertyDef, targetPropertyDef, append, deleteFromClassesIfNecessary);
        }

        public virtual void UpdatePropertyDefAdmin(PropertyDefAdmin propertyDefAdmin, TypedValue resetLastUsedValue = null)
        {
            vaultPropertyDefOperations.UpdatePropertyDefAdmin(propertyDefAdmin, resetLastUsedValue);
        }

        public virtual void UpdatePropertyDefWithAutomaticPermissionsAdmin(PropertyDefAdmin propertyDefAdmin, TypedValue resetLastUsedValue = null, bool automaticPermissionsForcedActive = false)
        {
            vaultPropertyDefOperations.UpdatePropertyDefWithAutomaticPermissionsAdmin(propertyDefAdmin, resetLastUsedValue, automaticPermissionsForcedActive);
        }

        /// <summary>
        /// Forwarded to the vault with both arguments as given, without involving the cache.
        /// </summary>
        public virtual void Recalculate(int propertyDef, bool recalculateCurrentlyEmptyValuesOnly)
        {
            vaultPropertyDefOperations.Recalculate(propertyDef, recalculateCurrentlyEmptyValuesOnly);
        }

        #endregion
    }
}
