using System.Collections.Generic;
namespace CyviRel.ServerBackends.Common.Utils
{
    using PropertyDataType = CyviRel.ServerBackends.Common.Model.PropertyDataType;

    /// <summary>
    /// Helpers the configuration and status models use in their texts and checks.
    /// </summary>
    public static class ModelExtensions
    {
        /// <summary>
        /// Tells whether values of the type refer to value-list items.
        /// </summary>
        public static bool IsLookupType(this PropertyDataType dataType)
        {
            return dataType == PropertyDataType.Lookup || dataType == PropertyDataType.MultiSelectLookup;
        }

        /// <summary>
        /// The items joined with ", "; empty for no items or null.
        /// </summary>
        public static string ToCommaSeparatedString<T>(this IEnumerable<T> items)
        {
            return items == null ? string.Empty : string.Join(", ", items);
        }
    }
}
