using Newtonsoft.Json.Linq;

namespace CyviRel.ServerBackends.Common.Model
{
    /// <summary>
    /// Typed reads of <see cref="IPropertyValue.Value"/>.
    /// </summary>
    public static class PropertyValueExtensions
    {
        /// <summary>
        /// Gets the value as a lookup: the value itself when it is one, or the lookup that a JSON
        /// value (as deserialized from a request) describes; otherwise null.
        /// </summary>
        public static ILookup GetValueAsLookup(this IPropertyValue propertyValue)
        {
            if (propertyValue.Value is ILookup lookup)
            {
                return lookup;
            }
            return (propertyValue.Value as JObject)?.ToObject<Lookup>();
        }
    }
}
