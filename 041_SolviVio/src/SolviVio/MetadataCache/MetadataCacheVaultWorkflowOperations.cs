/*
 * Serves workflow, state and state-transition lookups from an IMetadataStructureCache and sends
 * everything else to the vault's own workflow operations. Initialize must be called first, since
 * it stores the vault and captures vault.WorkflowOperations, which all members use. Lookups by ID,
 * alias and GUID and the full admin list come from the cache, keyed by the stored vault. State
 * lists, transitions, signature settings and the client-side lists are fetched from the vault on
 * each call. Adds, updates and removals go only to the vault and do not update the cache.
 */
using System;
using MFilesAPI;

namespace SolviVio.MetadataCache
{
    /// <summary>
    /// Metadata cache for vault workflow operations.
    /// </summary>
    public abstract class MetadataCacheVaultWorkflowOperations
        : VaultWorkflowOperations
        , IVaultWorkflowOperations
    {
        #region Fields

        /// <summary>
        /// The vault being used.
        /// </summary>
        private Vault vault;

        /// <summary>
        /// The original vault workflow operations.
        /// </summary>
        private VaultWorkflowOperations vaultWorkflowOperations;

        /// <summary>
        /// The metadata structure cache to use.
        /// </summary>
        private IMetadataStructureCache metadataStructureCache;

        #endregion

        #region Initialization

        /// <summary>
        /// Initializes the object with the given vault workflow operations and metadata structure cache.
        /// </summary>
        /// <param name="vault">The vault being used.</param>
        /// <param name="metadataStructureCache">The metadata structure cache to use.</param>
        public virtual void Initialize(Vault vault, IMetadataStructureCache metadataStructureCache)
        {
            // Both checks run before any field is set, so a failed call leaves earlier values in
            // place.
            if (null == vault)
                throw new System.ArgumentNullException("vault");
            if (null == metadataStructureCache)
                throw new System.ArgumentNullException("metadataStructureCache");

            // Store objects.
            this.vault = vault;
            // Captured once; every vault-side call below uses this reference.
            this.vaultWorkflowOperations = vault.WorkflowOperations;
            this.metadataStructureCache = metadataStructureCache;
        }
        #endregion

        #region Overridden methods

        /// <summary>
        /// The new workflow is created in the vault only; nothing here passes it to the cache.
        /// </summary>
        public virtual WorkflowAdmin AddWorkflowAdmin(WorkflowAdmin workflow)
        {
            return vaultWorkflowOperations.AddWorkflowAdmin(workflow);
        }

        /// <summary>
        /// Signature settings for a from/to state pair are fetched from the vault, not the cache.
        /// </summary>
        public virtual SignatureSettings GetStateTransitionSignatureSettings(int fromState, int toState)
        {
            return vaultWorkflowOperations.GetStateTransitionSignatureSettings(fromState, toState);
        }

        /// <summary>
        /// GetWorkflowAdmin and GetWorkflowForClient both end up in this cache lookup.
        /// </summary>
        public virtual WorkflowAdmin GetWorkflowAdmin(int workflowID)
        {
            return metadataStructureCache.GetWorkflowAdmin(vault, workflowID);
        }

        /// <summary>
        /// Calls the virtual GetWorkflowAdmin rather than the cache directly, so a subclass that
        /// overrides GetWorkflowAdmin changes this result too; the Workflow part of that entry is
        /// returned.
        /// </summary>
        public virtual Workflow GetWorkflowForClient(int workflowID, bool updateFromServer = false)
        {
            return GetWorkflowAdmin(workflowID).Workflow;
        }

        public virtual int GetWorkflowIDByAlias(string alias)
        {
            return metadataStructureCache.GetWorkflowIdByAlias(vault, alias);
        }

        public virtual int GetWorkflowIDByGUID(string workflowGuid)
        {
            return metadataStructureCache.GetWorkflowIdByGuid(vault, workflowGuid);
        }

        /// <summary>
        /// The full admin list comes from the cache, whereas GetWorkflowsForClient and
        /// GetWorkflowsAsValueListItems ask the vault and forward updateFromServer.
        /// </summary>
        public virtual WorkflowsAdmin GetWorkflowsAdmin()
        {
            return metadataStructureCache.GetWorkflowsAdmin(vault);
        }

        public virtual ValueListItems GetWorkflowsAsValueListItems(bool updateFromServer = false)
        {
            return vaultWorkflowOperations.GetWorkflowsAsValueListItems(updateFromServer);
        }

        public virtual Workflows GetWorkflowsForClient(bool updateFromServer = false)
        {
            return vaultWorkflowOperations.GetWorkflowsForClient(updateFromServer);
        }

        /// <summary>
        /// State and transition IDs by alias or GUID also come from the cache, each through its own
        /// lookup method.
        /// </summary>
        public virtual int GetWorkflowStateIDByAlias(string alias)
        {
            return metadataStructureCache.GetWorkflowStateIdByAlias(vault, alias);
        }

        public virtual int GetWorkflowStateIDByGUID(string stateGUID)
        {
            return metadataStructureCache.GetWorkflowStateIdByGuid(vault, stateGUID);
        }

        /// <summary>
        /// States are listed by the vault with the optional currentState passed through, null
        /// included.
        /// </summary>
        public virtual States GetWorkflowStates(int workflow, TypedValue currentState = null)
        {
            return vaultWorkflowOperations.GetWorkflowStates(workflow, currentState);
        }

        /// <summary>
        /// The Ex variants also pass the optional object version, and both optional arguments
        /// default to null.
        /// </summary>
        public virtual States GetWorkflowStatesEx(int workflow, TypedValue currentState = null, ObjVer objVer = null)
        {
            return vaultWorkflowOperations.GetWorkflowStatesEx(workflow, currentState, objVer);
        }

        /// <summary>
        /// Removal reaches only the vault, and the cached entry for this workflow is left as it is.
        /// </summary>
        public virtual void RemoveWorkflowAdmin(int workflowID)
        {
            vaultWorkflowOperations.RemoveWorkflowAdmin(workflowID);
        }

        public virtual WorkflowAdmin UpdateWorkflowAdmin(WorkflowAdmin workflow)
        {
            return vaultWorkflowOperations.UpdateWorkflowAdmin(workflow);
        }

        public virtual string GetWorkflowStateTransitionsAsJSON(int workflow, TypedValue currentState = null, ObjVer objVer = null)
        {
            return vaultWorkflowOperations.GetWorkflowStateTransitionsAsJSON(workflow, currentState, objVer);
        }

        public virtual StateTransitionsForClient GetWorkflowStateTransitions(int workflow, TypedValue currentState = null)
        {
            return vaultWorkflowOperations.GetWorkflowStateTransitions(workflow, currentState);
        }

        public virtual StateTransitionsForClient GetWorkflowStateTransitionsEx(int workflow, TypedValue currentState = null, ObjVer objVer = null)
        {
            return vaultWorkflowOperations.GetWorkflowStateTransitionsEx(workflow, currentState, objVer);
        }

        public virtual int GetWorkflowStateTransitionIDByAlias(string alias)
        {
            return metadataStructureCache.GetWorkflowStateTransitionIdByAlias(vault, alias);
        }

        public virtual int GetWorkflowStateTransitionIDByGUID(string guid)
        {
            return metadataStructureCache.GetWorkflowStateTransitionIdByGuid(vault, guid);
        }

        public virtual SignatureSettings GetStateTransitionSignatureSettingsByID(int stateTransition)
        {
            return vaultWorkflowOperations.GetStateTransitionSignatureSettingsByID(stateTransition);
        }

        /// <summary>
        /// Removes a batch of workflows in one vault call; as with the single removal, the cache is
        /// not touched.
        /// </summary>
        public virtual void RemoveWorkflowsAdmin(IDs IDs)
        {
            vaultWorkflowOperations.RemoveWorkflowsAdmin(IDs);
        }

        #endregion
    }
}
