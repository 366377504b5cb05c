/*
 * Caches vault metadata structure (object types, classes, property definitions, workflows with
 * their states and transitions, and named ACL aliases) so that repeated lookups by ID, GUID or
 * alias can skip vault calls. A static dictionary holds one instance per vault GUID under a lock,
 * and GetVaultCache either creates that instance or reconfigures it. Construction preloads the
 * caches in one of two ways: from the vault synchronously, or from deserialized JSON on a
 * background task when the static CacheJson is set. readyEvent is set when loading ends, even
 * after a failure, and structure lookups call WaitReady first. Most misses go to the vault and
 * store the result, while user, group and login queries go to an optional
 * EventDrivenStructureCache.
 */
using SolviVio.Common;
using MFilesAPI;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SolviVio.MetadataCache
{
	public class MetadataStructureCache : IMetadataStructureCache, IMetadataStructureCacheUpdate
	{
		/// <summary>
		/// Static and shared by every instance: it must be assigned before a cache is built,
		/// because Initialize reads it to choose the JSON path. InitializeImpl resets it to null
		/// when the JSON fails to parse, so later caches load from the vault instead.
		/// </summary>
		public static string CacheJson
		{
			protected get;
			set;
		} = null;

		private static readonly object metadataStructureCollectionLock = new object();
		/// <summary>
		/// Keyed by the vault GUID, and read and written only while metadataStructureCollectionLock
		/// is held.
		/// </summary>
		private static Dictionary<Guid, MetadataStructureCache> vaultCachesByVaultGuid = new Dictionary<Guid, MetadataStructureCache>();
		/// <summary>
		/// Volatile because SetOptions can replace or null it while other threads read it through
		/// TryGetEventDrivenCache. It is null whenever DisableEventDrivenCaches is in effect.
		/// </summary>
		private volatile SolviVio.MetadataCache.EventDrivenStructureCache eventDrivenCache;
		/// <summary>
		/// Holds the whole workflow collection from preload. GetWorkflowsAdmin returns it as is
		/// while auto-updating, and otherwise reconciles it in place against the vault.
		/// </summary>
		private WorkflowsAdmin workflowsAdminCache;

		[Flags]
		public enum OptionFlags : int
		{
			None = 0,
			/// <summary>
			/// When set, no EventDrivenStructureCache exists, so user, group and login lookups go
			/// straight to the vault and the update methods do nothing.
			/// </summary>
			DisableEventDrivenCaches = 1,
			// Other names callers use for the members above.
			Default = None,
			RetrieveDataWhenCalled = DisableEventDrivenCaches,
		}

		/// <summary>
		/// True only while the cache was or is being loaded from CacheJson. It falls back to false
		/// if that JSON fails to parse.
		/// </summary>
		public bool IsAutoUpdating { get; protected set; }

		/// <summary>
		/// The GUID string must be in braced "B" form, otherwise ParseExact throws. A new cache is
		/// built when refresh is true, when none exists or when the stored entry is null. Otherwise
		/// the existing one only has its options updated, so its loaded data is kept. Construction
		/// happens inside the lock, so a synchronous vault preload blocks other callers of these
		/// static methods until it finishes.
		/// </summary>
		public static MetadataStructureCache GetVaultCache(Vault vault, bool refresh = false, OptionFlags options = OptionFlags.None)
		{
			Guid vaultGuid = Guid.ParseExact(vault.GetGUID(), "B");

			lock (metadataStructureCollectionLock)
			{
				MetadataStructureCache cache = null;
				if (refresh || !vaultCachesByVaultGuid.TryGetValue(vaultGuid, out cache) || cache == null)
				{
					cache = new MetadataStructureCache(vault, options);
					vaultCachesByVaultGuid[vaultGuid] = cache;
				}
				else
				{
					cache.SetOptions(vault, options);
				}

				return cache;
			}
		}

		/// <summary>
		/// Returns false when no cache has been created for the vault yet.
		/// </summary>
		public static bool IsVaultCacheAutoUpdating(Vault vault)
		{
			Guid vaultGuid = Guid.ParseExact(vault.GetGUID(), "B");

			lock (metadataStructureCollectionLock)
			{
				MetadataStructureCache cache;
				if (vaultCachesByVaultGuid.TryGetValue(vaultGuid, out cache) && cache != null)
					return cache.IsAutoUpdating;
			}

			return false;
		}

		public OptionFlags Options { get; private set; }

		/// <summary>
		/// The event-driven cache is created before loading starts, so user lookups can use it even
		/// while structure data is still loading. With CacheJson set, IsAutoUpdating is raised
		/// first and loading runs on a task with a null vault, so the constructor returns before
		/// the data is ready.
		/// </summary>
		protected virtual void Initialize(Vault vault)
		{
			if (!Options.HasFlag(OptionFlags.DisableEventDrivenCaches))
				eventDrivenCache = EventDrivenStructureCache.Create(vault);

			if (!string.IsNullOrEmpty(CacheJson))
			{
				IsAutoUpdating = true;
				Task.Factory.StartNew(() => InitializeImpl(null));
			}
			else
			{
				InitializeImpl(vault);
			}
		}

		/// <summary>
		/// The vault argument is null on the JSON path, so each Initialize step then reads only the
		/// deserialized collections. Named ACL aliases are preloaded only here from JSON.
		/// InitializeGuids runs only with a vault.
		/// </summary>
		private void InitializeImpl(Vault vaultCbn)
		{
			try
			{
				ObjTypesAdmin objTypesAdminCbn = null;
				ObjectClassesAdmin objectClassesAdminCbn = null;
				ObjectClasses objectClassesCbn = null;
				PropertyDefsAdmin propertyDefsAdminCbn = null;
				WorkflowsAdmin workflowsAdminCbn = null;
				ValueListItems workflowGuidsCbn = null;

				if (!string.IsNullOrEmpty(CacheJson))
				{
					var desCbn = new DeserializerClass();
					try
					{
						// A parse failure clears the shared CacheJson and returns with empty
						// caches. The finally block still sets readyEvent, so waiters are released
						// and lookups resolve on demand.
						desCbn.SetJson(CacheJson);
					}
					catch (Exception e)
					{
						SysUtils.ReportErrorToEventLog(e);
						CacheJson = null;
						IsAutoUpdating = false;
						return;
					}

					objTypesAdminCbn = (ObjTypesAdmin)desCbn.GetObjectTypesAdmin();
					objectClassesCbn = (ObjectClasses)desCbn.GetObjectClasses();
					objectClassesAdminCbn = (ObjectClassesAdmin)desCbn.GetObjectClassesAdmin();
					propertyDefsAdminCbn = (PropertyDefsAdmin)desCbn.GetPropertyDefsAdmin();
					workflowsAdminCbn = (WorkflowsAdmin)desCbn.GetWorkflowsAdmin();
					workflowGuidsCbn = (ValueListItems)desCbn.GetWorkflowGuids();

					var namedAclCbn = desCbn.GetNaclsAdmin();
					InitializeNacl(namedAclCbn);
				}

				// Collection sources are combined with ??, so any collection the JSON left null is
				// fetched from the vault instead.
				InitializeObjTypes(vaultCbn, objTypesAdminCbn);

				InitializeClasses(vaultCbn, objectClassesAdminCbn, objectClassesCbn);
				InitializePropertyDefs(vaultCbn, propertyDefsAdminCbn);
				InitializeWorkflows(vaultCbn, workflowsAdminCbn, workflowGuidsCbn);
                if (vaultCbn != null)
    				InitializeGuids(vaultCbn);
			}
			catch (Exception e)  // Keep legacy behaviour (when construction failed, the cache was left partially uninitialized).
			{
				SysUtils.ReportErrorToEventLog(SysUtils.DefaultEventSourceIdentifier, "MetadataStructureCache creation failed, running with incomplete cache.", e);
			}
			finally
			{
				// Set in finally so that WaitReady callers never wait on a load that threw. A
				// partial load simply leaves more misses for the on-demand resolvers.
				readyEvent.Set();
			}
		}

		/// <summary>
		/// Options is assigned before Initialize because Initialize reads the
		/// DisableEventDrivenCaches flag. Unlike GetVaultCache, this constructor defaults to
		/// disabling the event-driven cache. readyEvent is a field initializer, so it already
		/// exists when Initialize runs.
		/// </summary>
		public MetadataStructureCache(Vault vault, OptionFlags options = OptionFlags.DisableEventDrivenCaches)
		{
			// Rejects a vault that is already a MetadataCacheVault, so this cache is built only
			// over a plain vault.
			if (vault is MetadataCacheVault)
				throw new ApplicationException();

			Options = options;

			Initialize(vault);
		}

		ConcurrentDictionary<int, ObjTypeAdmin> objectTypeAdminCache = new ConcurrentDictionary<int, ObjTypeAdmin>();
		ConcurrentDictionary<int, ObjectClassAdmin> objectClassAdminCache = new ConcurrentDictionary<int, ObjectClassAdmin>();
		ConcurrentDictionary<int, ObjectClass> objectClassCache = new ConcurrentDictionary<int, ObjectClass>();
		ConcurrentDictionary<int, PropertyDefAdmin> propertyDefAdminCache = new ConcurrentDictionary<int, PropertyDefAdmin>();
		ConcurrentDictionary<int, WorkflowAdmin> workflowAdminCache = new ConcurrentDictionary<int, WorkflowAdmin>();
		ConcurrentDictionary<int, int> stateIdToWorkflowId = new ConcurrentDictionary<int, int>();
		ConcurrentDictionary<string, ObjID> valueListItemIdByGuid = new ConcurrentDictionary<string, ObjID>();
		/// <summary>
		/// Each outer key is a metadata kind and maps to its own GUID-to-ID dictionary, created on
		/// first use by GetGuidCache.
		/// </summary>
		ConcurrentDictionary<MFMetadataStructureItem, ConcurrentDictionary<string, int>> cachedIdByGuid = new ConcurrentDictionary<MFMetadataStructureItem, ConcurrentDictionary<string, int>>();
		ConcurrentDictionary<MFMetadataStructureItem, ConcurrentDictionary<string, int>> cachedIdByAlias = new ConcurrentDictionary<MFMetadataStructureItem, ConcurrentDictionary<string, int>>();

		/// <summary>
		/// Starts unset. InitializeImpl sets it exactly once when loading finishes or fails.
		/// </summary>
		readonly ManualResetEventSlim readyEvent = new ManualResetEventSlim(false);

		public bool IsReady => readyEvent.IsSet;

		/// <summary>
		/// An alias shared by two different IDs is replaced by a sentinel so that it can never
		/// resolve to either one. Example: alias "A" on class 5 and then class 7 gives TryAdd false
		/// and 5 != 7, so cache["A"] = -1. A repeat of ID 5 leaves 5 in place. Because GetIdByAlias
		/// uses GetOrAdd, the sentinel is then returned without calling the vault resolver.
		/// </summary>
		private void TryAddAliases(MFMetadataStructureItem metadataType, SemanticAliases semanticAliases, int id)
		{
			var cache = GetAliasCache(metadataType);
			if (semanticAliases != null)
			{
				// Named ACLs use -1000 instead of -1 as the sentinel.
				int invalidAliasMapping = metadataType == MFMetadataStructureItem.MFMetadataStructureItemNamedACL
					? -1000
					: -1;

				foreach (var a in semanticAliases.ToAliasArray())
				{
					if (!cache.TryAdd(a, id) && cache[a] != id)
						cache[a] = invalidAliasMapping;
				}
			}
		}

		private void InitializeObjTypes(Vault vaultCbn, ObjTypesAdmin objTypesAdminCbn)
		{
			var t = MFMetadataStructureItem.MFMetadataStructureItemObjectType;
			var idByGuidCache = GetGuidCache(t);
			// Entries are keyed by the object type's ID and GUID, and the indexer overwrites any
			// earlier entry for the same key.
			foreach (ObjTypeAdmin objTypeAdmin in (objTypesAdminCbn ?? vaultCbn.ValueListOperations.GetValueListsAdmin()))
			{
				objectTypeAdminCache[objTypeAdmin.ObjectType.ID] = objTypeAdmin;
				idByGuidCache[objTypeAdmin.ObjectType.GUID] = objTypeAdmin.ObjectType.ID;
				TryAddAliases(t, objTypeAdmin.SemanticAliases, objTypeAdmin.ObjectType.ID);
			}
		}

		private void InitializeClasses(Vault vaultCbn, ObjectClassesAdmin objectClassesAdminCbn, ObjectClasses objectClassesCbn)
		{
			var t = MFMetadataStructureItem.MFMetadataStructureItemObjectClass;
			var idByGuidCache = GetGuidCache(t);
			foreach (ObjectClassAdmin objectClassAdmin in (objectClassesAdminCbn ?? vaultCbn.ClassOperations.GetAllObjectClassesAdmin()))
			{
				objectClassAdminCache[objectClassAdmin.ID] = objectClassAdmin;
				TryAddAliases(t, objectClassAdmin.SemanticAliases, objectClassAdmin.ID);
			}

			// Cleared after the first MissingMethodException, so that exception is raised at most
			// once per load and the rest of the classes are cached without GUIDs.
			var useNewDictionaryType = true;
			foreach (ObjectClass objectClass in (objectClassesCbn ?? vaultCbn.ClassOperations.GetAllObjectClasses()))
			{
				objectClassCache[objectClass.ID] = objectClass;

				if (useNewDictionaryType)
				{
					try
					{
						// The ItemGUID access sits in its own method. If the loaded interop lacks
						// that member, the MissingMethodException raised when that method is
						// compiled surfaces at this call, where it can be caught. In that case
						// class GUIDs come only from InitializeGuids or from on-demand lookup.
						AddClassGuidToDictionary(ref idByGuidCache, objectClass);
					}
					catch (MissingMethodException)
					{
						useNewDictionaryType = false;
					}
				}
			}
		}

		private void AddClassGuidToDictionary(ref ConcurrentDictionary<string, int> idByGuid, ObjectClass objectClass)
		{
			idByGuid[objectClass.ItemGUID] = objectClass.ID;
		}

		private void InitializePropertyDefs(Vault vaultCbn, PropertyDefsAdmin propertyDefsAdminCbn)
		{
			var t = MFMetadataStructureItem.MFMetadataStructureItemPropertyDef;
			var idByGuidCache = GetGuidCache(t);
			foreach (PropertyDefAdmin propertyDefAdmin in (propertyDefsAdminCbn ?? vaultCbn.PropertyDefOperations.GetPropertyDefsAdmin()))
			{
				propertyDefAdminCache[propertyDefAdmin.PropertyDef.ID] = propertyDefAdmin;
				TryAddAliases(t, propertyDefAdmin.SemanticAliases, propertyDefAdmin.PropertyDef.ID);
				idByGuidCache[propertyDefAdmin.PropertyDef.GUID] = propertyDefAdmin.PropertyDef.ID;
			}
		}

		private void InitializeWorkflows(Vault vaultCbn, WorkflowsAdmin workflowsAdminCbn, ValueListItems guidItemsCbn)
		{
			// The collection itself is kept as workflowsAdminCache, and its items also fill the
			// per-ID, state and alias caches.
			WorkflowsAdmin wfAdmin = (workflowsAdminCbn ?? vaultCbn.WorkflowOperations.GetWorkflowsAdmin());
			workflowsAdminCache = wfAdmin;

			foreach (WorkflowAdmin workflowAdmin in workflowsAdminCache)
			{
				workflowAdminCache[workflowAdmin.Workflow.ID] = workflowAdmin;
				TryAddAliases(MFMetadataStructureItem.MFMetadataStructureItemWorkflow, workflowAdmin.SemanticAliases, workflowAdmin.Workflow.ID);
				foreach (StateAdmin stateAdmin in workflowAdmin.States)
				{
					// TryAdd keeps the first workflow seen for a state ID. GetStateAdmin uses this
					// map to find the state inside its workflow.
					stateIdToWorkflowId.TryAdd(stateAdmin.ID, workflowAdmin.Workflow.ID);
					TryAddAliases(MFMetadataStructureItem.MFMetadataStructureItemState, stateAdmin.SemanticAliases, stateAdmin.ID);
				}

                foreach (StateTransition stateTransition in workflowAdmin.StateTransitions)
                {
                    // Transitions get alias entries only. No ID-to-object cache exists for them.
                    TryAddAliases(MFMetadataStructureItem.MFMetadataStructureItemStateTransition, stateTransition.SemanticAliases, stateTransition.ID);
                }
            }

            if (guidItemsCbn != null)
			{
                // These calls make sure the workflow, state and transition entries exist in
                // cachedIdByGuid before the indexer below reads them.
                var wfGuids = GetGuidCache(MFMetadataStructureItem.MFMetadataStructureItemWorkflow);
                var wfsGuids = GetGuidCache(MFMetadataStructureItem.MFMetadataStructureItemState);
                var wftsGuids = GetGuidCache(MFMetadataStructureItem.MFMetadataStructureItemStateTransition);

                // Fill dictionary from workflowGuids.
                foreach (ValueListItem guidItem in (guidItemsCbn))
				{
					var isWf = guidItem.ValueListID == (int)MFBuiltInValueList.MFBuiltInValueListWorkflows;
                    var isWfs = guidItem.ValueListID == (int)MFBuiltInValueList.MFBuiltInValueListStates;
                    var isWfT = guidItem.ValueListID == (int)MFBuiltInValueList.MFBuiltInValueListStateTransitions;
                    var t = isWf
                        ? MFMetadataStructureItem.MFMetadataStructureItemWorkflow
                        : ( isWfs 
                        ? MFMetadataStructureItem.MFMetadataStructureItemState
                        : ( isWfT
                        ? MFMetadataStructureItem.MFMetadataStructureItemStateTransition
                    : MFMetadataStructureItem.MFMetadataStructureItemNone));
					// TryAdd leaves any GUID already present unchanged.
					cachedIdByGuid[t].TryAdd(guidItem.ItemGUID, guidItem.ID);
				}
			}
		}

		/// <summary>
		/// Reads the built-in value lists for classes, workflows, states and transitions. TryAdd
		/// means entries already loaded, such as class GUIDs from InitializeClasses, are not
		/// overwritten.
		/// </summary>
		private void InitializeGuids(Vault vault)
		{
            ValueListItems classGuids = vault.ValueListItemOperations.GetValueListItems((int)MFBuiltInValueList.MFBuiltInValueListClasses, false, MFExternalDBRefreshType.MFExternalDBRefreshTypeNone);
            var classGuidCache = GetGuidCache(MFMetadataStructureItem.MFMetadataStructureItemObjectClass);
			foreach (ValueListItem objClass in classGuids)
				classGuidCache.TryAdd(objClass.ItemGUID, objClass.ID);

			ValueListItems workflowGuids = vault.ValueListItemOperations.GetValueListItems((int)MFBuiltInValueList.MFBuiltInValueListWorkflows, false, MFExternalDBRefreshType.MFExternalDBRefreshTypeNone);
			var workflowGuidCache = GetGuidCache(MFMetadataStructureItem.MFMetadataStructureItemWorkflow);
			foreach (ValueListItem workflow in workflowGuids)
				workflowGuidCache.TryAdd(workflow.ItemGUID, workflow.ID);

			ValueListItems wfsGuids = vault.ValueListItemOperations.GetValueListItems((int)MFBuiltInValueList.MFBuiltInValueListStates, false, MFExternalDBRefreshType.MFExternalDBRefreshTypeNone);
			var wfsGuidCache = GetGuidCache(MFMetadataStructureItem.MFMetadataStructureItemState);
			foreach (ValueListItem wfs in wfsGuids)
				wfsGuidCache.TryAdd(wfs.ItemGUID, wfs.ID);

			ValueListItems wftGuids = vault.ValueListItemOperations.GetValueListItems((int)MFBuiltInValueList.MFBuiltInValueListStateTransitions, false, MFExternalDBRefreshType.MFExternalDBRefreshTypeNone);
			var wftGuidCache = GetGuidCache(MFMetadataStructureItem.MFMetadataStructureItemStateTransition);
			foreach (ValueListItem wft in wftGuids)
				wftGuidCache.TryAdd(wft.ItemGUID, wft.ID);
		}

		private void InitializeNacl(NamedACLsAdmin namedAcls)
		{
			var t = MFMetadataStructureItem.MFMetadataStructureItemNamedACL;
			foreach (NamedACLAdmin namedAcl in namedAcls)
			{
				TryAddAliases(t, namedAcl.SemanticAliases, namedAcl.NamedACL.ID);
			}
		}

		/// <summary>
		/// A change in the DisableEventDrivenCaches flag creates or drops the event-driven cache.
		/// An unchanged flag keeps the current instance and its contents. The loaded structure data
		/// is never touched.
		/// </summary>
		public virtual void SetOptions(Vault vault, OptionFlags options)
		{
			bool isCurrentlyEnabled = Options.HasFlag(OptionFlags.DisableEventDrivenCaches);
			bool shouldBeEnabled = options.HasFlag(OptionFlags.DisableEventDrivenCaches);
			if (isCurrentlyEnabled != shouldBeEnabled)
			{
				if (shouldBeEnabled)
					eventDrivenCache = null;
				else
					eventDrivenCache = EventDrivenStructureCache.Create(vault);
			}

			Options = options;
		}

        public virtual ObjTypeAdmin GetObjectTypeAdmin(Vault vault, int objTypeId)
        {
            WaitReady();
            // A miss calls the vault and stores the result permanently. This class has no
            // invalidation for these caches, and ConcurrentDictionary may run the factory more
            // than once under contention.
            return objectTypeAdminCache.GetOrAdd(objTypeId, (key) => { return vault.ObjectTypeOperations.GetObjectTypeAdmin(key); });
        }
        public virtual ObjectClassAdmin GetObjectClassAdmin(Vault vault, int classId)
        {
            WaitReady();
            return objectClassAdminCache.GetOrAdd(classId, (key) => { return vault.ClassOperations.GetObjectClassAdmin(key); });
        }
        public virtual ObjectClass GetObjectClass(Vault vault, int classId)
        {
            WaitReady();
            return objectClassCache.GetOrAdd(classId, (key) => { return vault.ClassOperations.GetObjectClass(key); });
        }
        public virtual PropertyDefAdmin GetPropertyDefAdmin(Vault vault, int propertyDefId)
        {
            WaitReady();
            return propertyDefAdminCache.GetOrAdd(propertyDefId, (key) => { return vault.PropertyDefOperations.GetPropertyDefAdmin(key); });
        }
        public virtual WorkflowAdmin GetWorkflowAdmin(Vault vault, int workflowId)
        {
            WaitReady();
            // Unlike the GetOrAdd getters, a null result from the vault is returned without being
            // cached, so a later call asks the vault again.
            if (workflowAdminCache.TryGetValue(workflowId, out var workflow))
                return workflow;

            workflow = vault.WorkflowOperations.GetWorkflowAdmin(workflowId);
            if (workflow != null)
                workflowAdminCache.TryAdd(workflowId, workflow);
            return workflow;
        }

        /// <summary>
        /// While auto-updating, the preloaded collection is returned without touching the vault.
        /// Otherwise the cached collection is synced to the vault's current workflow IDs under a
        /// lock on that collection.
        /// </summary>
        public virtual WorkflowsAdmin GetWorkflowsAdmin(Vault vault)
		{
			WaitReady();
			if (IsAutoUpdating && workflowsAdminCache != null)
				return workflowsAdminCache;

			if (workflowsAdminCache == null)
				workflowsAdminCache = new WorkflowsAdmin();

			lock (workflowsAdminCache)
			{
				var workflowsOnVault = new List<int>();
				foreach (ValueListItem valueListItem in vault.WorkflowOperations.GetWorkflowsAsValueListItems(false))
				{
					workflowsOnVault.Add(valueListItem.ID);
				}

				// The collection is 1-based, and i advances only when an item is kept because
				// Remove shifts later items down. Example: cache [id 1, id 2] and vault {2, 3}. At
				// i=1, id 1 is missing from the vault, so it is removed and id 2 moves to index 1.
				// Id 2 is kept and taken off the list, so i=2 > Count=1 ends the loop. Id 3 is
				// then appended at index 2.
				for (int i = 1; i <= workflowsAdminCache.Count; )
				{
					WorkflowAdmin wfAdmin = workflowsAdminCache[i];
					if (workflowsOnVault.Remove(wfAdmin.Workflow.ID))
						++i;
					else
						workflowsAdminCache.Remove(i);
				}
				// After the loop, workflowsOnVault holds only IDs that were not already cached.
				// Each is resolved through GetWorkflowAdmin and so also lands in
				// workflowAdminCache.
				foreach (int addWorkflow in workflowsOnVault)
					workflowsAdminCache.Add(workflowsAdminCache.Count + 1, GetWorkflowAdmin(vault, addWorkflow));
			}

			return workflowsAdminCache;
		}

		public virtual StateAdmin GetStateAdmin(Vault vault, int stateId)
		{
			WaitReady();
			// Needs both the state-to-workflow map and the cached workflow. Any other case asks
			// the vault, and that result is not stored.
			if (stateIdToWorkflowId.TryGetValue(stateId, out var workflowId) && workflowAdminCache.TryGetValue(workflowId, out var workflow))
			{
				foreach (StateAdmin stateAdmin in workflow.States)
				{
					if (stateAdmin.ID == stateId)
						return stateAdmin;
				}
			}

			return vault.GetStateAdmin((Configuration.MFIdentifier)stateId);
		}

		protected virtual ConcurrentDictionary<string, int> GetAliasCache(MFMetadataStructureItem type)
			=> cachedIdByAlias.GetOrAdd(type, new ConcurrentDictionary<string, int>());

		protected virtual ConcurrentDictionary<string, int> GetGuidCache(MFMetadataStructureItem type)
			=> cachedIdByGuid.GetOrAdd(type, new ConcurrentDictionary<string, int>());

		/// <summary>
		/// After the preload wait, a miss runs idResolver and caches its result for good. If the
		/// resolver throws, nothing is stored and the exception propagates. Ambiguous aliases
		/// return their sentinel.
		/// </summary>
		protected virtual int GetIdByAlias(string alias, MFMetadataStructureItem type, Func<string, int> idResolver)
		{
			WaitReady();
			return GetAliasCache(type).GetOrAdd(alias, idResolver);
		}

		protected virtual int GetIdByGuid(string guid, MFMetadataStructureItem type, Func<string, int> idResolver)
		{
			WaitReady();
			return GetGuidCache(type).GetOrAdd(guid, idResolver);
		}

		public virtual int GetClassIdByAlias(Vault vault, string alias) => GetIdByAlias(alias, MFMetadataStructureItem.MFMetadataStructureItemObjectClass, (key) => vault.ClassOperations.GetObjectClassIDByAlias(key));
		public virtual int GetClassIdByGuid(Vault vault, string guid) => GetIdByGuid(guid, MFMetadataStructureItem.MFMetadataStructureItemObjectClass, (key) => vault.ClassOperations.GetObjectClassIDByGUID(key));
		public virtual int GetObjectTypeIdByAlias(Vault vault, string alias) => GetIdByAlias(alias, MFMetadataStructureItem.MFMetadataStructureItemObjectType, (key) => vault.ObjectTypeOperations.GetObjectTypeIDByAlias(key));
		public virtual int GetObjectTypeIdByGuid(Vault vault, string guid) => GetIdByGuid(guid, MFMetadataStructureItem.MFMetadataStructureItemObjectType, (key) => vault.ObjectTypeOperations.GetObjectTypeIDByGUID(key));
		public virtual int GetPropertyDefIdByAlias(Vault vault, string alias) => GetIdByAlias(alias, MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, (key) => vault.PropertyDefOperations.GetPropertyDefIDByAlias(key));
		public virtual int GetPropertyDefIdByGuid(Vault vault, string guid) => GetIdByGuid(guid, MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, (key) => vault.PropertyDefOperations.GetPropertyDefIDByGUID(key));
		public virtual int GetWorkflowIdByAlias(Vault vault, string alias) => GetIdByAlias(alias, MFMetadataStructureItem.MFMetadataStructureItemWorkflow, (key) => vault.WorkflowOperations.GetWorkflowIDByAlias(key));
		public virtual int GetWorkflowIdByGuid(Vault vault, string guid) => GetIdByGuid(guid, MFMetadataStructureItem.MFMetadataStructureItemWorkflow, (key) => vault.WorkflowOperations.GetWorkflowIDByGUID(key));
		public virtual int GetWorkflowStateIdByAlias(Vault vault, string alias) => GetIdByAlias(alias, MFMetadataStructureItem.MFMetadataStructureItemState, (key) => vault.WorkflowOperations.GetWorkflowStateIDByAlias(key));
		public virtual int GetWorkflowStateIdByGuid(Vault vault, string guid) => GetIdByGuid(guid, MFMetadataStructureItem.MFMetadataStructureItemState, (key) => vault.WorkflowOperations.GetWorkflowStateIDByGUID(key));
		public virtual int GetWorkflowStateTransitionIdByAlias(Vault vault, string alias) => GetIdByAlias(alias, MFMetadataStructureItem.MFMetadataStructureItemStateTransition, (key) => vault.WorkflowOperations.GetWorkflowStateTransitionIDByAlias(key));
		public virtual int GetWorkflowStateTransitionIdByGuid(Vault vault, string guid) => GetIdByGuid(guid, MFMetadataStructureItem.MFMetadataStructureItemStateTransition, (key) => vault.WorkflowOperations.GetWorkflowStateTransitionIDByGUID(key));
		public virtual int GetNamedACLIdByAlias(Vault vault, string alias) => GetIdByAlias(alias, MFMetadataStructureItem.MFMetadataStructureItemNamedACL, (key) => vault.NamedACLOperations.GetNamedACLIDByAlias(key));
		/// <summary>
		/// Skips the alias dictionary entirely and resolves through the event-driven cache when one
		/// exists, otherwise through the vault on each call.
		/// </summary>
		public virtual int GetUserGroupIdByAlias(Vault vault, string alias)
		{
			WaitReady();
			if (TryGetEventDrivenCache(out EventDrivenStructureCache cache))
				return cache.GetUserGroupIdByAlias(vault, alias);
			else
				return vault.UserGroupOperations.GetUserGroupIDByAlias(alias);
		}
		/// <summary>
		/// Has no WaitReady call and is never preloaded. It fills only on demand.
		/// </summary>
		public virtual ObjID GetObjIDByGuid(Vault vault, string objectGuid) => valueListItemIdByGuid.GetOrAdd(objectGuid, (key) => vault.ObjectOperations.GetObjIDByGUID(key));
		/// <summary>
		/// The user and group getters below do not wait for readiness, because they never read the
		/// preloaded structure data. A miss in the event-driven cache falls back to the vault
		/// without storing the result here.
		/// </summary>
		public virtual UserAccount GetUser(Vault vault, int userId)
		{
			if (TryGetEventDrivenCache(out var cache) && cache.TryGetUser(vault, userId, out var result))
				return result;
			return vault.UserOperations.GetUserAccount(userId);
		}
		public virtual UserGroupAdmin GetUserGroupAdmin(Vault vault, int groupId)
		{
			if (TryGetEventDrivenCache(out var cache) && cache.TryGetUserGroupAdmin(vault, groupId, out var result))
				return result;
			return vault.UserGroupOperations.GetUserGroupAdmin(groupId);
		}

		/// <summary>
		/// The vault fallback looks up by user ID only. accountName is passed only to the
		/// event-driven cache.
		/// </summary>
		public virtual LoginAccount GetLogin(Vault vault, int userId, string accountName)
		{
			if (TryGetEventDrivenCache(out var cache) && cache.TryGetLogin(vault, userId, accountName, out var result))
				return result;
			return vault.UserOperations.GetLoginAccountOfUser(userId);
		}

		public virtual int GetUserIdByGuid(Vault vault, string guid)
		{
			if (TryGetEventDrivenCache(out var cache))
				return cache.GetUserIdByGuid(vault, guid);
			return vault.UserOperations.GetUserIDByGUID(guid);
		}

		public virtual int GetUserGroupIdByGuid(Vault vault, string guid)
		{
			if (TryGetEventDrivenCache(out var cache))
				return cache.GetUserGroupIdByGuid(vault, guid);
			return vault.UserGroupOperations.GetUserGroupIDByGUID(guid);
		}

		/// <summary>
		/// This and the other update methods below do nothing while the event-driven cache is
		/// disabled.
		/// </summary>
		public virtual void AddOrUpdateUserAccount(UserAccount userAccount) // Interface IMetadataStructureCacheUpdate
		{
			if (TryGetEventDrivenCache(out var cache))
				cache.AddOrUpdateUserAccount(userAccount);
		}
		public virtual void RemoveUserAccount(int userAccountId) // Interface IMetadataStructureCacheUpdate
		{
			if (TryGetEventDrivenCache(out var cache))
				cache.RemoveUserAccount(userAccountId);
		}
		public virtual void AddOrUpdateUserGroupAdmin(UserGroupAdmin userGroup) // Interface IMetadataStructureCacheUpdate
		{
			if (TryGetEventDrivenCache(out var cache))
				cache.AddOrUpdateUserGroupAdmin(userGroup);
		}
		public virtual void RemoveUserGroup(int userGroupId)// Interface IMetadataStructureCacheUpdate
		{
			if (TryGetEventDrivenCache(out var cache))
				cache.RemoveUserGroup(userGroupId);
        }
		public virtual void AddOrUpdateLoginAccount(LoginAccount loginAccount) // Interface IMetadataStructureCacheUpdate
		{
			if (TryGetEventDrivenCache(out var cache))
				cache.AddOrUpdateLoginAccount(loginAccount);
		}
		public virtual void RemoveLoginAccount(string accountName) // Interface IMetadataStructureCacheUpdate
		{
			if (TryGetEventDrivenCache(out var cache))
				cache.RemoveLoginAccount(accountName);
		}			


		/// <summary>
		/// Reads the volatile field once into the out variable, so a concurrent SetOptions that
		/// nulls it cannot turn a successful check into a null dereference.
		/// </summary>
		private bool TryGetEventDrivenCache(out EventDrivenStructureCache cache)
		{
			cache = eventDrivenCache;
			return cache != null;
		}

		/// <summary>
		/// Waits at most 5000 ms and ignores whether the event was set. After a timeout, callers
		/// carry on with whatever has loaded so far, and misses go to the vault.
		/// </summary>
		public void WaitReady() => readyEvent.Wait(5000);
	}
}
