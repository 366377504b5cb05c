using System;
using System.Linq;
using CyviRel.ServerBackends.Common.Model;

namespace CyviRel.ServerBackends.Common.Utils
{
    /// <summary>
    /// Utility methods that deal with <see cref="PropertyValue"/>s.
    /// </summary>
    public static class PropertyValueUtils
    {
        /// <summary>
        /// Gets the class identifier.
        /// </summary>
        /// <typeparam name="TPropertyValue">
        /// Specific type for <see cref="IPropertyValue"/>
        /// </typeparam>
        /// <typeparam name="TObjectFile">
        /// Specific type for <see cref="IObjectFile"/>
        /// </typeparam>
        /// <param name="baseObj">The object to inspect</param>
        /// <param name="defaultValue">
        /// A default value if no class property is found.
        /// </param>
        /// <param name="classPropertyId">
        /// The property ID for a class property.
        /// </param>
        /// <returns>
        /// The class identifier for <paramref name="baseObj"/>.
        /// </returns>
        public static int GetClassId<TPropertyValue, TObjectFile>(IVaultObject<TPropertyValue, TObjectFile> baseObj, int? defaultValue = null, int classPropertyId = MFConstants.MFBuiltInPropertyDefClass) 
            where TPropertyValue : IPropertyValue, new() where TObjectFile : IObjectFile, new()
        {
            // Only the first property whose PropertyDef equals classPropertyId is used, and later
            // duplicates are ignored. A null PropertyValues makes ToList throw.
            var classPropVal = baseObj.PropertyValues.ToList().Where(p => p.PropertyDef == classPropertyId).FirstOrDefault();

            if (classPropVal == null)
            {
                // The default applies only when no class property exists. A found property is
                // always read as a lookup.
                if (defaultValue != null)
                {
                    return (int)defaultValue;
                }
                // With no default and no class property, this throws instead of returning.
                throw new NullReferenceException("Class property value is null.");
            }
            return classPropVal.GetValueAsLookup().ValueListItemId;
        }

        /// <summary>
        /// Attempts to get the class identifier
        /// </summary>
        /// <typeparam name="TPropertyValue">
        /// Specific type for <see cref="IPropertyValue"/>
        /// </typeparam>
        /// <typeparam name="TObjectFile">
        /// Specific type for <see cref="IObjectFile"/>
        /// </typeparam>
        /// <param name="baseObj">The object to inspect</param>
        /// <param name="classId">The class ID if found, -2 otherwise.</param>
        /// <param name="classPropertyId">
        /// The property ID for a class property.
        /// </param>
        /// <returns>
        /// True if class ID was found, false otherwise.
        /// </returns>
        public static bool TryGetClassId<TPropertyValue, TObjectFile>(IVaultObject<TPropertyValue, TObjectFile> baseObj, out int classId, int classPropertyId = MFConstants.MFBuiltInPropertyDefClass) where TPropertyValue : IPropertyValue, new() where TObjectFile : IObjectFile, new()
        {
            try
            {
                // -2 is passed as the default and doubles as the not-found marker, so a class
                // lookup whose item ID is -2 also reports false.
                classId = GetClassId(baseObj, -2, classPropertyId);
                return classId != -2;
            }
            catch (Exception)
            {
                // Any exception from the read becomes false with classId -2.
                classId = -2;
                return false;
            }
        }

        /// <summary>
        /// Returns null when baseObj, PropertyValues, the matching property or its Value is null. A
        /// Value that is not a boxed DateTime throws InvalidCastException.
        /// </summary>
        public static DateTime? GetDate(VaultObject baseObj, int propertyDefId)
        {
            return (DateTime?)baseObj?.PropertyValues?.Where(p => p.PropertyDef == propertyDefId).FirstOrDefault()?.Value;
        }
    }
}
