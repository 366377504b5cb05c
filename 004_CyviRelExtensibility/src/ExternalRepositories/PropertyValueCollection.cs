/*
 * Keys property values by their PropertyName, so they can be looked up by name.
 */
using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Property value collection.
    /// </summary>
    [Serializable]
    public class PropertyValueCollection : System.Collections.ObjectModel.KeyedCollection<string, PropertyValue>
    {
        /// <summary>
        /// The collection rejects an item whose PropertyName is already present as a key.
        /// </summary>
        protected override string GetKeyForItem(PropertyValue item)
        {
            return item.PropertyName;
        }
    }
}
