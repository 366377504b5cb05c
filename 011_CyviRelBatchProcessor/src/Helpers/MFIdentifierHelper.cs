/*
 * Resolves configuration identifiers, given as GUID, ID or alias, to vault object type IDs, class
 * IDs and property definitions. Three static caches, keyed by class GUID, property GUID and
 * property ID, are shared by every caller in the process and last until ClearCache empties them.
 * The Create methods fill a cache from the vault only while it is empty. Each resolver tries the
 * GUID first, then a usable ID, then the alias; it throws ArgumentException when there is no
 * vault, and rethrows failed vault lookups inside its try blocks as a plain Exception with a short
 * message.
 */
using SolviVio.Configuration;
using System;
using System.Collections.Generic;
using Extensibility = MFilesAPI;

namespace CyviRel.BatchProcessor.Helpers
{
    public static class MFIdentifierHelper
    {
        /// <summary>
        /// The %s placeholder is filled with string.Replace, giving for example "Failed to retrieve
        /// Class information from the vault."
        /// </summary>
        private const string genericErrorMessage = "Failed to retrieve %s information from the vault.";

        /// <summary>
        /// Class ID by value-list item GUID string; keys compare as exact strings, so a GUID
        /// written in another case or format misses the cache and goes to the vault.
        /// </summary>
        private static Dictionary<string, int> CachedClassIds { get; } = new Dictionary<string, int>();

        /// <summary>
        /// Property definition ID by GUID string, filled by CreateCachedPropertyDefIds and by GUID
        /// lookups in ResolvePropertyDef.
        /// </summary>
        private static Dictionary<string, int> CachedPropertyIds { get; } = new Dictionary<string, int>();

        /// <summary>
        /// Property definitions by ID, filled all at once by CreateCachedPropertyDefs and one at a
        /// time by ResolvePropertyDef.
        /// </summary>
        private static Dictionary<int, Extensibility.PropertyDef> CachedPropertyDefs { get; } = new Dictionary<int, Extensibility.PropertyDef>();

        /// <summary>
        /// Keeps no cache, so every GUID or alias lookup asks the vault.
        /// </summary>
        public static int ResolveObjectTypeId(MFIdentifier objectType, Extensibility.Vault vault)
        {
            if (vault != null)
            {
                try
                {
                    if (objectType.IsGuid)
                        return vault.ObjectTypeOperations.GetObjectTypeIDByGUID(objectType.Guid);
                    else if (objectType.IsIDAvailable || objectType.ID != -1)
                        return objectType.ID;
                    else
                        return vault.ObjectTypeOperations.GetObjectTypeIDByAlias(objectType.Alias);
                }
                catch (Exception)
                {
                    throw new Exception($"Failed to resolve ObjectType from vault");
                }
            }
            else
            {
                throw new ArgumentException("Cannot resolve without a vault");
            }
        }
        
        /// <summary>
        /// Loads every item of the built-in class value list; a call while the cache holds any
        /// entry, or with a null vault, does nothing.
        /// </summary>
        public static void CreateCachedClassIds(Extensibility.Vault vault)
        {
            if (vault != null && CachedClassIds.Count == 0)
            {
                var valueListItems = vault.ValueListItemOperations.GetValueListItems((int)Extensibility.MFBuiltInValueList.MFBuiltInValueListClasses);
                foreach (Extensibility.ValueListItem valueListItem in valueListItems)
                {
                    CachedClassIds[valueListItem.ItemGUID] = valueListItem.ID;
                }
            }
        }

        public static int ResolveClassId(MFIdentifier identifier, Extensibility.Vault vault)
        {
            if (vault != null)
            {
                CreateCachedClassIds(vault);
                // A GUID already in the cache costs no vault call; on a miss the vault is asked
                // and the answer is added, so each resolved GUID reaches the vault once until
                // ClearCache.
                if (identifier.IsGuid)
                {
                    if (CachedClassIds.ContainsKey(identifier.Guid))
                    {
                        return CachedClassIds[identifier.Guid];
                    }
                    else
                    {
                        try
                        {
                            int classId = vault.ClassOperations.GetObjectClassIDByGUID(identifier.Guid);
                            CachedClassIds.Add(identifier.Guid, classId);
                            return classId;
                        }
                        catch
                        {
                            throw new Exception(genericErrorMessage.Replace("%s", "Class"));
                        }
                    }
                }
                else if (identifier.IsIDAvailable && identifier.ID != -1)
                {
                    return identifier.ID;
                }
                else
                {
                    // Alias lookups always go to the vault, and their results are not cached.
                    try
                    {
                        return vault.ClassOperations.GetObjectClassIDByAlias(identifier.Alias);
                    }
                    catch
                    {
                        throw new Exception(genericErrorMessage.Replace("%s", "Class"));
                    }
                }
            }
            else
            {
                throw new ArgumentException("Cannot resolve without a vault");
            }
        }

        /// <summary>
        /// Builds the GUID-to-ID map from the property definition cache, loading that cache first;
        /// it runs only while the map is empty.
        /// </summary>
        public static void CreateCachedPropertyDefIds(Extensibility.Vault vault)
        {
            if (vault != null && CachedPropertyIds.Count == 0)
            {
                CreateCachedPropertyDefs(vault);
                foreach (Extensibility.PropertyDef propertyDef in CachedPropertyDefs.Values)
                {
                    CachedPropertyIds[propertyDef.GUID] = propertyDef.ID;
                }
            }
        }

        /// <summary>
        /// These two methods are thin wrappers over ResolvePropertyDef, with the same caching and
        /// exceptions.
        /// </summary>
        public static Extensibility.MFDataType ResolvePropertyDefDataType(MFIdentifier propertyIdentifier, Extensibility.Vault vault)
        {
            return ResolvePropertyDef(propertyIdentifier, vault).DataType;
        }

        public static int ResolvePropertyDefId(MFIdentifier propertyIdentifier, Extensibility.Vault vault)
        {
            return ResolvePropertyDef(propertyIdentifier, vault).ID;
        }

        /// <summary>
        /// Loads all property definitions, keyed by ID; a failure of the vault call is rethrown
        /// with a fixed message.
        /// </summary>
        public static void CreateCachedPropertyDefs(Extensibility.Vault vault)
        {
            if (vault != null && CachedPropertyDefs.Count == 0)
            {
                try
                {
                    Extensibility.PropertyDefs propertyDefs = vault.PropertyDefOperations.GetPropertyDefs();
                    foreach (Extensibility.PropertyDef propertyDef in propertyDefs)
                    {
                        CachedPropertyDefs[propertyDef.ID] = propertyDef;
                    }
                }
                catch (Exception)
                {
                    throw new Exception("Failed to get the PropertyDef list from the vault.");
                }
            }
        }

        public static Extensibility.PropertyDef ResolvePropertyDef(MFIdentifier propertyIdentifier, Extensibility.Vault vault)
        {
            if (vault != null)
            {
                CreateCachedPropertyDefs(vault);
                // GUID path: the definition comes from the caches when the GUID is already mapped;
                // otherwise two vault calls fetch the ID and the definition, and both caches are
                // updated before returning.
                if (propertyIdentifier.IsGuid)
                {
                    if (CachedPropertyIds.ContainsKey(propertyIdentifier.Guid))
                    {
                        return CachedPropertyDefs[CachedPropertyIds[propertyIdentifier.Guid]];
                    }
                    else
                    {
                        try
                        {
                            int propertyDefId = vault.PropertyDefOperations.GetPropertyDefIDByGUID(propertyIdentifier.Guid);
                            CachedPropertyIds[propertyIdentifier.Guid] = propertyDefId;
                            var propertyDef = vault.PropertyDefOperations.GetPropertyDef(propertyDefId);
                            CachedPropertyDefs[propertyDefId] = propertyDef;

                            return propertyDef;
                        }
                        catch (Exception)
                        {
                            throw new Exception(genericErrorMessage.Replace("%s", "Property"));
                        }
                    }
                }
                else if (propertyIdentifier.IsIDAvailable && propertyIdentifier.ID != -1)
                {
                    if (CachedPropertyDefs.ContainsKey(propertyIdentifier.ID))
                    {
                        return CachedPropertyDefs[propertyIdentifier.ID];
                    }

                    try
                    {
                        return vault.PropertyDefOperations.GetPropertyDef(propertyIdentifier.ID);
                    }
                    catch
                    {
                        throw new Exception(genericErrorMessage.Replace("%s", "Property"));
                    }
                }
                else
                {
                    // Alias path: the vault turns the alias into an ID, and the definition is
                    // cached under that ID.
                    try
                    {
                        int propertyDefId = vault.PropertyDefOperations.GetPropertyDefIDByAlias(propertyIdentifier.Alias);
                        var propertyDef = vault.PropertyDefOperations.GetPropertyDef(propertyDefId);
                        CachedPropertyDefs[propertyDefId] = propertyDef;
                        return propertyDef;
                    }
                    catch
                    {
                        throw new Exception(genericErrorMessage.Replace("%s", "Property"));
                    }
                }
            }
            else
            {
                throw new ArgumentException("Cannot resolve without a vault");
            }
        }

        /// <summary>
        /// Empties all three caches, so the next Create or resolve call reloads from the vault.
        /// </summary>
        public static void ClearCache()
        {
            CachedClassIds.Clear();
            CachedPropertyIds.Clear();
            CachedPropertyDefs.Clear();
        }
    }
}
