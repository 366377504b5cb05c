/*
 * Caches, for one vault, which property definitions use each value list and which of those are not
 * searchable, so lookups need no further vault calls. Init must run before the other methods,
 * because it creates both collections. The lookups read only this cache.
 */
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;

namespace CyviRel.SmartMetadata
{
    /// <summary>
    /// Helper class to handle searching for valueslists.
    /// </summary>
    internal class ValueListHelper
    {
        private Dictionary<int, HashSet<int>> propertyDefIdsByValueListIds;
        private HashSet<int> notSearchablePropertyDefIds;

        public void Init(Vault vault)
        {
            // Get the property definitions of the vault.
            var pdAdmin = vault.PropertyDefOperations.GetPropertyDefsAdmin();

            // Get all value lists used by the properties and gather all properties that use the value lists.
            this.propertyDefIdsByValueListIds = new Dictionary<int, HashSet<int>>();
            this.notSearchablePropertyDefIds = new HashSet<int>();
            foreach(PropertyDefAdmin pdad in pdAdmin)
            {
                int valueListId = pdad.PropertyDef.ValueList;
                // Properties with no value list (ID zero or below) are skipped, so
                // IsPropertyDefSearchable returns true for them and for unknown IDs.
                if (valueListId > 0)
                {
                    if (!this.propertyDefIdsByValueListIds.ContainsKey(valueListId))
                    {
                        this.propertyDefIdsByValueListIds[valueListId] = new HashSet<int>();
                    }

                    this.propertyDefIdsByValueListIds[valueListId].Add(pdad.PropertyDef.ID);

                    if (!pdad.PropertyDef.ObjectsSearchableByThisProperty)
                    {
                        this.notSearchablePropertyDefIds.Add(pdad.PropertyDef.ID);
                    }
                }
            }
        }

        /// <summary>
        /// Checks whether property is searhcable.
        /// </summary>
        public bool IsPropertyDefSearchable(int propertyDefId)
        {
            return !this.notSearchablePropertyDefIds.Contains(propertyDefId);
        }

        public HashSet<int> GetSearchablePropertyDefIds(int valueListId)
        {
            // Null means no property uses the list. An empty set means every property using it is
            // unsearchable.
            HashSet<int> result = null;
            if (this.propertyDefIdsByValueListIds.TryGetValue(valueListId, out var pdIds))
            {
                // A new set keeps callers from changing the cache. Example: list 5 is used by
                // properties {10, 11} and 11 is unsearchable, giving {10}.
                result = new HashSet<int>();
                result.UnionWith(pdIds);
                result.ExceptWith(this.notSearchablePropertyDefIds);
            }

            return result;
        }
    }
}
