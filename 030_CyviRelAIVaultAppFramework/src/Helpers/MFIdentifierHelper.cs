/*
 * Turns M-Files identifiers (given as GUID, alias or numeric ID) into vault IDs or definition
 * objects for object types, classes, property definitions, value lists and value list items.
 * Except for object types, lookups are kept in process-wide static dictionaries so repeated
 * lookups avoid server calls. CreateCaches fills the class, property, value-list-item and
 * class-workflow caches up front. Otherwise the Resolve methods fill their caches lazily, first
 * through a guarded bulk load where one exists and then by adding single entries fetched on a
 * cache miss. ClearCache empties every dictionary so the next bulk load runs again. Bulk-load
 * failures are logged as warnings and swallowed, while Resolve failures are logged as errors and
 * rethrown as a plain Exception with a fixed message and no inner exception.
 */
using SolviVio.Configuration;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.AIVaultAppFramework.Helpers
{
    public static class MFIdentifierHelper
    {
        /// <summary>
        /// Maps a class GUID to its class ID. It is filled from the built-in Classes value list,
        /// keyed by each item's GUID.
        /// </summary>
        private static Dictionary<string, int> CachedClassIds { get; } = new Dictionary<string, int>();

        /// <summary>
        /// Maps a property definition GUID to its ID. Every write in this class also stores the
        /// definition in CachedPropertyDefs, so a GUID found here can be looked up there by its ID.
        /// </summary>
        private static Dictionary<string, int> CachedPropertyIds { get; } = new Dictionary<string, int>();

        /// <summary>
        /// Property definitions keyed by ID. The dictionary is public and is returned as-is by
        /// GetPropertyDefs, so callers share the same instance that later lookups update.
        /// </summary>
        public static Dictionary<int, PropertyDef> CachedPropertyDefs { get; } = new Dictionary<int, PropertyDef>();

        private static Dictionary<string, int> CachedValueListIds { get; } = new Dictionary<string, int>();

        /// <summary>
        /// Maps a class ID to a two-element array: the class's workflow ID, then the ID of the
        /// transition read by CreateCachedClassWorkflowIds.
        /// </summary>
        public static Dictionary<int, int[]> CachedClassWorkflowIds { get; } = new Dictionary<int, int[]>();

        /// <summary>
        /// A two-level cache: the outer key is a value list ID and the inner dictionary maps item
        /// ID to item.
        /// </summary>
        private static Dictionary<int, Dictionary<int, ValueListItem>> CachedValueListItemIds { get; } =
            new Dictionary<int, Dictionary<int, ValueListItem>>();

        /// <summary>
        /// The %s is replaced with a word through string.Replace. For example, "Class" gives
        /// "Failed to retrieve Class information from the vault."
        /// </summary>
        private const string GenericErrorMessage = "Failed to retrieve %s information from the vault.";

        /// <summary>
        /// This must be called after vault structure changes, because the Create methods skip
        /// loading while their dictionary is non-empty. Without this call, stale or partial entries
        /// persist for the life of the process.
        /// </summary>
        public static void ClearCache()
        {
            CachedClassIds.Clear();
            CachedPropertyIds.Clear();
            CachedPropertyDefs.Clear();
            CachedValueListIds.Clear();
            CachedValueListItemIds.Clear();
            CachedClassWorkflowIds.Clear();
        }

        /// <summary>
        /// CreateCachedValueListItems also fills the value list ID cache, so after this call all
        /// six dictionaries have been loaded except where a step failed and was only logged.
        /// </summary>
        public static void CreateCaches(Vault vault, SolviVio.Configuration.Logging.ILogger logger = null)
        {
            CreateCachedClassIds(vault, logger);
            CreateCachedPropertyDefs(vault, logger);
            CreateCachedValueListItems(vault, logger);
            CreateCachedClassWorkflowIds(vault, logger);
        }

        /// <summary>
        /// Unlike the other bulk loaders, this one is not skipped when the cache is non-empty.
        /// Instead it checks each class ID before adding, so repeated calls only add classes that
        /// are missing. Any exception stops the loop, and classes not yet reached stay uncached.
        /// </summary>
        private static void CreateCachedClassWorkflowIds(Vault vault, SolviVio.Configuration.Logging.ILogger logger = null)
        {
            try
            {
                var classList = vault.ClassOperations.GetAllObjectClasses();
                foreach (ObjectClass objCl in classList)
                {
                    // A workflow ID of 0 or less means the class has no workflow, so it is
                    // skipped.
                    if (objCl.Workflow > 0)
                    {
                        // The empty TypedValue passed here is used as the second argument for the
                        // transition query.
                        var transitions = vault.WorkflowOperations.GetWorkflowStateTransitions(objCl.Workflow, new TypedValue());
                        var numberOfStates = transitions.Count;
                        // Classes whose workflow returns no transitions are left out. The
                        // ContainsKey check keeps Add from throwing when the method runs again.
                        if (numberOfStates > 0 && !CachedClassWorkflowIds.ContainsKey(objCl.ID))
                            CachedClassWorkflowIds.Add(objCl.ID, new[] { objCl.Workflow, transitions[numberOfStates].ID });
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.Warn(ex, $"Failed to create cached class workflow IDs.");
            }
        }

        /// <summary>
        /// Resolve the object type from the vault using the provided MFIdentifier
        /// </summary>
        /// <returns>Object Type ID</returns>
        public static int ResolveObjectTypeId(MFIdentifier objectType, Vault vault, SolviVio.Configuration.Logging.ILogger logger = null)
        {
            // Object type IDs are not cached, so every GUID or alias lookup here is a server call.
            if (vault != null)
            {
                try
                {
                    // A GUID takes priority. After that, an explicit ID is returned when either
                    // the ID flag is set or the ID differs from -1. The alias is used only when
                    // neither holds.
                    if (objectType.IsGuid)
                        return vault.ObjectTypeOperations.GetObjectTypeIDByGUID(objectType.Guid);
                    if (objectType.IsIDAvailable || objectType.ID != -1) return objectType.ID; //by now, this should only occur when IDs are explicitly defined.
                    return vault.ObjectTypeOperations.GetObjectTypeIDByAlias(objectType.Alias);
                }
                catch (Exception ex)
                {
                    // The original exception goes only to the logger. The caller receives a new
                    // Exception with a fixed message.
                    logger?.Error(ex, $"Failed to resolve object type from vault.");
                    throw new Exception("Failed to resolve ObjectType from vault");
                }
            }
            throw new ArgumentException("Cannot resolve without a vault");
        }

        /// <summary>
        /// Creates the cached class ids.
        /// </summary>
        /// <param name="vault">The vault.</param>
        public static void CreateCachedClassIds(Vault vault, SolviVio.Configuration.Logging.ILogger logger = null)
        {
            // The load runs only while the dictionary is empty, so once any class is cached this
            // call returns immediately. This includes a single entry added by ResolveClassId.
            if (vault != null && CachedClassIds.Count == 0)
            {
                try
                {
                    var classes = vault.ValueListItemOperations.GetValueListItems(
                         (int)MFBuiltInValueList.MFBuiltInValueListClasses);

                    // The indexer assignment, rather than Add, means a repeated GUID overwrites
                    // the earlier ID instead of throwing.
                    foreach (ValueListItem cl in classes)
                        CachedClassIds[cl.ItemGUID] = cl.ID;
                }
                catch (Exception ex)
                {
                    // A failure is swallowed, leaving the cache empty. The next ResolveClassId
                    // call will then try the bulk load again.
                    logger?.Warn(ex, $"Failed to create class cache.");
                }
            }
        }
        /// <summary>
        /// Resolves the class id.
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        /// <param name="vault">The vault.</param>
        /// <returns>Class ID: </returns>
        /// <exception cref="System.ArgumentException">Cannot resolve without a vault</exception>
        public static int ResolveClassId(MFIdentifier identifier, Vault vault, SolviVio.Configuration.Logging.ILogger logger = null)
        {
            if (vault != null)
            {
                // Ensures the bulk load has been attempted, so GUID lookups normally hit the
                // cache. A miss falls through to a single server lookup whose result is added.
                CreateCachedClassIds(vault, logger);
                if (identifier.IsGuid)
                {
                    if (CachedClassIds.ContainsKey(identifier.Guid))
                        return CachedClassIds[identifier.Guid];

                    try
                    {
                        var id = vault.ClassOperations.GetObjectClassIDByGUID(identifier.Guid);
                        CachedClassIds.Add(identifier.Guid, id);
                        return id;
                    }
                    catch (Exception ex)
                    {
                        logger?.Error(ex, $"Failed to resolve class id.");
                        throw new Exception(GenericErrorMessage.Replace("%s", "Class"));
                    }
                }

                // An explicit ID is trusted only when the flag is set and the value is not -1.
                // Otherwise the alias is sent to the server, and that result is not cached.
                if (identifier.IsIDAvailable && identifier.ID != -1) return identifier.ID;
                try
                {
                    return vault.ClassOperations.GetObjectClassIDByAlias(identifier.Alias);
                }
                catch (Exception ex)
                {
                    logger?.Error(ex, $"Failed to resolve class id.");
                    throw new Exception(GenericErrorMessage.Replace("%s", "Class"));
                }
            }
            throw new ArgumentException("Cannot resolve without a vault");
        }

        /// <summary>
        /// Creates the cached property definition.
        /// </summary>
        /// <param name="vault">The vault.</param>
        public static void CreateCachedPropertyDefs(Vault vault, SolviVio.Configuration.Logging.ILogger logger = null)
        {
            // Like the class cache, this loads only while the definitions dictionary is empty.
            // Definitions added singly by the resolve methods therefore block a later full load
            // until ClearCache runs.
            if (vault != null && CachedPropertyDefs.Count() == 0)
            {
                try
                {
                    var propDefs = vault.PropertyDefOperations.GetPropertyDefs();
                    foreach (PropertyDef pDef in propDefs)
                    {
                        // Both maps are written together so that a GUID hit in CachedPropertyIds
                        // always has a matching definition to read.
                        CachedPropertyDefs[pDef.ID] = pDef;
                        CachedPropertyIds[pDef.GUID] = pDef.ID;
                    }
                }
                catch (Exception ex)
                {
                    logger?.Warn(ex, $"Failed to create the property def cache.");
                }
            }
        }

        /// <summary>
        /// Resolves the PropertyDef from the server.
        /// </summary>
        /// <param name="propertyIdentifier">The property identifier.</param>
        /// <param name="vault">The vault.</param>
        public static PropertyDef ResolvePropertyDef(MFIdentifier propertyIdentifier,
            Vault vault, SolviVio.Configuration.Logging.ILogger logger = null)
        {
            // ResolvePropertyDef does not trigger a bulk load. It relies on CreateCaches or
            // earlier single lookups to have filled the caches.
            if (vault != null)
            {
                // Lookups are tried in a fixed order: GUID, then a non-empty alias, then an
                // explicit ID, then the ID inside ObjID. Only the first path whose condition
                // matches is tried, and a server error on that path throws rather than falling
                // through to the next.
                if (propertyIdentifier.IsGuid)
                {
                    //check cache for guid, return if we have it.
                    if (CachedPropertyIds.ContainsKey(propertyIdentifier.Guid))
                    {
                        return CachedPropertyDefs[CachedPropertyIds[propertyIdentifier.Guid]];
                    }

                    //cache not found, get from the server.
                    try
                    {
                        var id = vault.PropertyDefOperations.GetPropertyDefIDByGUID(propertyIdentifier.Guid);
                        var pDef = vault.PropertyDefOperations.GetPropertyDef(id);
                        CachedPropertyDefs[id] = pDef;
                        // The cache is keyed by the GUID the caller supplied, whereas the other
                        // paths key by the GUID on the fetched definition.
                        CachedPropertyIds[propertyIdentifier.Guid] = id;
                        return pDef;
                    }
                    catch (Exception ex)
                    {
                        logger?.Error(ex, $"Failed to resolve property def.");
                        throw new Exception(GenericErrorMessage.Replace("%s", "Property"));
                    }
                }

                // An alias lookup always goes to the server, even if the definition is already
                // cached. The result is cached by ID and GUID for later GUID or ID lookups.
                if (propertyIdentifier.Alias != "")
                {
                    try
                    {
                        var id = vault.PropertyDefOperations.GetPropertyDefIDByAlias(propertyIdentifier.Alias);
                        var pDef = vault.PropertyDefOperations.GetPropertyDef(id);
                        CachedPropertyDefs[pDef.ID] = pDef;
                        CachedPropertyIds[pDef.GUID] = pDef.ID;
                        return pDef;
                    }
                    catch (Exception ex)
                    {
                        logger?.Error(ex, $"Failed to resolve property def.");
                        throw new Exception(GenericErrorMessage.Replace("%s", "Property"));
                    }
                }

                // Requires both the ID flag and a value other than -1. An identifier with only one
                // of these falls to the ObjID path below.
                if (propertyIdentifier.IsIDAvailable && propertyIdentifier.ID != -1)
                {
                    if (CachedPropertyDefs.ContainsKey(propertyIdentifier.ID))
                    {
                        return CachedPropertyDefs[propertyIdentifier.ID];
                    }

                    try
                    {
                        var pDef = vault.PropertyDefOperations.GetPropertyDef(propertyIdentifier.ID);
                        CachedPropertyDefs[pDef.ID] = pDef;
                        CachedPropertyIds[pDef.GUID] = pDef.ID;
                        return pDef;
                    }
                    catch (Exception ex)
                    {
                        logger?.Error(ex, $"Failed to resolve property def.");
                        throw new Exception(GenericErrorMessage.Replace("%s", "Property"));
                    }
                }

                // This is the last path, used when no GUID, alias or usable explicit ID is
                // present. It reads the ID held in the identifier's ObjID.
                if (CachedPropertyDefs.ContainsKey(propertyIdentifier.ObjID.ID))
                {
                    return CachedPropertyDefs[propertyIdentifier.ObjID.ID];
                }

                try
                {
                    var pDef = vault.PropertyDefOperations.GetPropertyDef(propertyIdentifier.ObjID.ID);
                    CachedPropertyDefs[pDef.ID] = pDef;
                    CachedPropertyIds[pDef.GUID] = pDef.ID;
                    return pDef;
                }
                catch (Exception ex)
                {
                    logger?.Error(ex, $"Failed to resolve property def.");
                    throw new Exception(GenericErrorMessage.Replace("%s", "Property"));
                }
            }
            throw new ArgumentException("Cannot resolve without a vault");
        }

        public static MFDataType ResolvePropertyDefDataType(MFIdentifier propertyIdentifier,
            Vault vault, SolviVio.Configuration.Logging.ILogger logger = null)
        {
            return ResolvePropertyDef(propertyIdentifier, vault, logger).DataType;
        }

        public static int ResolvePropertyDefId(MFIdentifier propertyIdentifier, Vault vault, SolviVio.Configuration.Logging.ILogger logger = null)
        {
            // When the identifier reports an available ID, that ID is returned without touching
            // the vault, so no null-vault check happens on this path. Otherwise the full
            // ResolvePropertyDef order is used and its ID is returned.
            return propertyIdentifier.IsIDAvailable ? propertyIdentifier.ID : ResolvePropertyDef(propertyIdentifier, vault, logger).ID;
        }

        /// <summary>
        /// Resolves a PropertyDef from the cache or directly from the vault with the propertyDef id.
        /// </summary>
        public static PropertyDef ResolvePropertyDefById(int propertyDefId, Vault vault, SolviVio.Configuration.Logging.ILogger logger = null)
        {
            // A cached definition is reused only when its Name is non-null and non-empty.
            // Otherwise it is fetched again from the vault and replaces the cached entry. This
            // method has no null check on the vault.
            if (CachedPropertyDefs.ContainsKey(propertyDefId) && !string.IsNullOrEmpty(CachedPropertyDefs[propertyDefId].Name))
                return CachedPropertyDefs[propertyDefId];

            try
            {
                var pdef = vault.PropertyDefOperations.GetPropertyDef(propertyDefId);
                CachedPropertyDefs[pdef.ID] = pdef;
                CachedPropertyIds[pdef.GUID] = pdef.ID;
                return pdef;
            }
            catch (Exception ex)
            {
                logger?.Error(ex, $"Failed to resolve property def by id.");
                throw new Exception(GenericErrorMessage.Replace("%s", "Property"));
            }
        }

        /// <summary>
        /// Gets the property definitions.
        /// </summary>
        /// <param name="vault">The vault.</param>
        /// <returns>Dictionary of PropertyDefs keyed by IDs</returns>
        public static Dictionary<int, PropertyDef> GetPropertyDefs(Vault vault, SolviVio.Configuration.Logging.ILogger logger = null)
        {
            // The bulk load runs only when the cache is empty. If the load fails, or the vault is
            // null, an empty dictionary is returned.
            if (CachedPropertyDefs.Count <= 0)
            {
                CreateCachedPropertyDefs(vault, logger);
            }

            return CachedPropertyDefs;
        }

        /// <summary>
        /// Creates the cached value list ids.
        /// </summary>
        /// <param name="vault">The vault.</param>
        public static void CreateCachedValueListIds(Vault vault, SolviVio.Configuration.Logging.ILogger logger = null)
        {
            // Value list IDs are keyed by GUID and loaded only while the dictionary is empty. This
            // same dictionary drives the per-list item loading in CreateCachedValueListItems.
            if (vault != null && CachedValueListIds.Count == 0)
            {
                try
                {
                    var vls = vault.ValueListOperations.GetValueLists();
                    foreach (ObjType vl in vls)
                        CachedValueListIds[vl.GUID] = vl.ID;
                }
                catch (Exception ex)
                {
                    logger?.Warn(ex, $"Failed to create cached value list ids.");
                }
            }
        }
        /// <summary>
        /// Resolves the value list id.
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        /// <param name="vault">The vault.</param>
        /// <returns>Value List ID</returns>
        public static int ResolveValueListId(MFIdentifier identifier, Vault vault, SolviVio.Configuration.Logging.ILogger logger = null)
        {
            if (vault != null)
            {
                // Triggers the bulk ID load first, so GUID lookups usually hit the cache before
                // any single server call.
                CreateCachedValueListIds(vault, logger);
                if (identifier.IsGuid)
                {
                    if (CachedValueListIds.ContainsKey(identifier.Guid))
                        return CachedValueListIds[identifier.Guid];

                    try
                    {
                        var id = vault.ValueListOperations.GetValueListIDByGUID(identifier.Guid);
                        CachedValueListIds.Add(identifier.Guid, id);
                        return id;
                    }
                    catch (Exception ex)
                    {
                        logger?.Error(ex, $"Failed to resolve value list id.");
                        throw new Exception(GenericErrorMessage.Replace("%s", "ValueList"));
                    }
                }

                // Unlike the class and object type resolvers, this checks only that the ID is not
                // -1 and ignores the ID flag.
                if (identifier.ID != -1) return identifier.ID;
                try
                {
                    var id = vault.ValueListOperations.GetValueListIDByAlias(identifier.Alias);
                    // The value list is fetched after its ID is found by alias so that its GUID
                    // can be cached for later GUID lookups.
                    var vlt = vault.ValueListOperations.GetValueList(id);
                    CachedValueListIds[vlt.GUID] = id;
                    return id;
                }
                catch (Exception ex)
                {
                    logger?.Error(ex, $"Failed to resolve value list id.");
                    throw new Exception(GenericErrorMessage.Replace("%s", "ValueList"));
                }
            }
            throw new ArgumentException("Cannot resolve without a vault");
        }

        /// <summary>
        /// Creates the cached value list items.
        /// </summary>
        /// <param name="vault">The vault.</param>
        public static void CreateCachedValueListItems(Vault vault, SolviVio.Configuration.Logging.ILogger logger = null)
        {
            // Runs only while the item cache is empty. It loads one inner dictionary per list ID
            // currently in CachedValueListIds.
            if (vault != null && CachedValueListItemIds.Count == 0)
            {
                CreateCachedValueListIds(vault, logger);
                foreach (KeyValuePair<string, int> kvp in CachedValueListIds)
                {
                    // Each list has its own try block, so one failing list is logged and skipped
                    // while the remaining lists still load.
                    try
                    {
                        var vlis = vault.ValueListItemOperations.GetValueListItems(kvp.Value);

                        // The inner dictionary is added only after the server call succeeds. A
                        // list whose items failed to load has no entry here, and
                        // ResolveValueListItem creates one on demand.
                        CachedValueListItemIds.Add(kvp.Value, new Dictionary<int, ValueListItem>());
                        foreach (ValueListItem vli in vlis)
                        {
                            CachedValueListItemIds[kvp.Value].Add(vli.ID, vli);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger?.Warn(ex, $"Failed to create cached value list items for ValueList ID: {kvp.Value}.");
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the value list item.
        /// </summary>
        /// <param name="valueList">The value list.</param>
        /// <param name="valueListItem">The value list item.</param>
        /// <param name="vault">The vault.</param>
        /// <exception cref="System.ArgumentException">Cannot resolve without valid parameters</exception>
        public static ValueListItem ResolveValueListItem(MFIdentifier valueList,
            MFIdentifier valueListItem, Vault vault, SolviVio.Configuration.Logging.ILogger logger = null)
        {
            // Both identifiers must be non-null and non-empty, and the vault non-null. Otherwise
            // an ArgumentException is thrown before any cache work.
            if (vault != null && valueList != null && !valueList.IsEmpty && valueListItem != null &&
                !valueListItem.IsEmpty)
            {
                CreateCachedValueListItems(vault, logger);
                // Whether or not the resolved ID is present among the cached list IDs, the result
                // is the same: the list ID is resolved and passed to the int overload.
                var valueListId = ResolveValueListId(valueList, vault, logger);
                if (CachedValueListIds.ContainsValue(valueListId))
                {
                    return ResolveValueListItem(valueListId, valueListItem, vault, logger);
                }

                valueListId = ResolveValueListId(valueList, vault, logger);
                return ResolveValueListItem(valueListId, valueListItem, vault, logger);
            }

            throw new ArgumentException("Cannot resolve without valid parameters");
        }

        /// <summary>
        /// Resolves the value list item.
        /// </summary>
        /// <param name="valueListId">The value list id.</param>
        /// <param name="valueListItem">The value list item.</param>
        /// <param name="vault">The vault.</param>
        /// <exception cref="System.ArgumentException">Cannot resolve without valid parameters</exception>
        public static ValueListItem ResolveValueListItem(int valueListId, MFIdentifier valueListItem, Vault vault, SolviVio.Configuration.Logging.ILogger logger = null)
        {
            // -1 is rejected as a list ID. An item is looked up by its ID when that ID is not -1,
            // and by its GUID otherwise.
            if (vault != null && valueListId != -1 && valueListItem != null &&
                !valueListItem.IsEmpty)
            {
                if (valueListItem.ID != -1)
                {
                    try
                    {
                        // There are three cases. If the list and item are both cached, the cached
                        // item is returned. If the list is cached but the item is not, the item is
                        // fetched and added to that list. If the list is not cached, the item is
                        // fetched and a new inner dictionary holding just that item is created.
                        if (CachedValueListItemIds.ContainsKey(valueListId))
                        {
                            if (CachedValueListItemIds[valueListId].ContainsKey(valueListItem.ID))
                            {
                                return CachedValueListItemIds[valueListId][valueListItem.ID];
                            }
                            else
                            {
                                var byID = vault.ValueListItemOperations.GetValueListItemByID(valueListId, valueListItem.ID);
                                // The item is keyed by the ID the server returns. The guard keeps
                                // Add from throwing if that key is already present.
                                if (!CachedValueListItemIds[valueListId].ContainsKey(byID.ID))
                                {
                                    CachedValueListItemIds[valueListId].Add(byID.ID, byID);
                                }
                                return byID;
                            }
                        }
                        else
                        {
                            var byID = vault.ValueListItemOperations.GetValueListItemByID(valueListId, valueListItem.ID);
                            var vliDict = new Dictionary<int, ValueListItem>();
                            vliDict.Add(byID.ID, byID);
                            CachedValueListItemIds.Add(valueListId, vliDict);
                            return byID;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger?.Error(ex, $"Failed to resolve value list item.");
                        // The thrown message appends the identifier's GUID, even on this ID-based
                        // path.
                        throw new Exception(GenericErrorMessage.Replace("%s", "ValueList Item") + " GUID: " + valueListItem.Guid);
                    }
                }

                try
                {
                    // The GUID path always calls the server and does not first search the cached
                    // items. The result is then cached under the list ID, creating the inner
                    // dictionary if needed.
                    var byGuid = vault.ValueListItemOperations.GetValueListItemByGUID(valueListId, valueListItem.Guid,
                        false, true);
                    if (!CachedValueListItemIds.ContainsKey(valueListId))
                    {
                        CachedValueListItemIds.Add(valueListId, new Dictionary<int, ValueListItem>());
                    }
                    // The guard prevents Add from throwing when an item with the same ID was
                    // already cached, for example by the bulk load.
                    if (!CachedValueListItemIds[valueListId].ContainsKey(byGuid.ID))
                    {
                        CachedValueListItemIds[valueListId].Add(byGuid.ID, byGuid);
                    }
                    return byGuid;
                }
                catch (Exception ex)
                {
                    logger?.Error(ex, $"Failed to resolve value list item.");
                    throw new Exception(GenericErrorMessage.Replace("%s", "ValueList Item") + " GUID: " + valueListItem.Guid);
                }
            }

            // This throws when the vault is null, the list ID is -1, or the item identifier is
            // null or empty.
            throw new ArgumentException("Cannot resolve without valid parameters");
        }
    }
}
