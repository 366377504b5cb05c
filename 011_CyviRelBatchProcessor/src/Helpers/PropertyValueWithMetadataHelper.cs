/*
 * Converts M-Files property values and lookups between their plain form and their with-metadata
 * form, in both directions. The two property-value converters copy the property definition and
 * pass a NULL straight through with its data type. They route single and multi-select lookups
 * through the lookup converters, and each collection converter calls the single-lookup converter
 * for every element. A converted lookup keeps only its reference, which is either the item ID or
 * the external repository name and object ID, and loses its display value and GUID.
 */
using MFilesAPI;
using System.Linq;


namespace CyviRel.BatchProcessor.Helpers
{
    /// <summary>
    /// Property value helper class.
    /// </summary>
    public static class PropertyValueWithMetadataHelper
    {
        /// <summary>
        /// Builds a new PropertyValue; the lookup branches rebuild each lookup as a plain Lookup,
        /// and any other data type copies the raw value under the same data type.
        /// </summary>
        public static PropertyValue ToPropertyValue(this PropertyValueWithMetadata propertyValueWithMetadata)
        {
            var pv = new PropertyValue();
            pv.PropertyDef = propertyValueWithMetadata.PropertyDef;
            // Returns early, so a NULL keeps its data type and never reaches GetValueAsLookup or
            // GetValueAsLookups.
            if (propertyValueWithMetadata.Value.IsNULL())
            {
                pv.Value.SetValueToNULL(propertyValueWithMetadata.Value.DataType);
                return pv;
            }
            switch(propertyValueWithMetadata.Value.DataType)
            {
                case MFDataType.MFDatatypeLookup:
                    pv.Value.SetValueToLookup(propertyValueWithMetadata.Value.GetValueAsLookup().ToLookup());
                    break;
                case MFDataType.MFDatatypeMultiSelectLookup:
                    pv.Value.SetValueToMultiSelectLookup(propertyValueWithMetadata.Value.GetValueAsLookups().ToLookups());
                    break;
                default:
                    pv.Value.SetValue(propertyValueWithMetadata.Value.DataType, propertyValueWithMetadata.Value.Value);
                    break;
            }
            return pv;
        }

        /// <summary>
        /// Works the same way as ToPropertyValue, with the same NULL, lookup and default branches,
        /// except that lookups become LookupWithMetadata objects through the converters below.
        /// </summary>
        public static PropertyValueWithMetadata ToPropertyValueWithMetadata(this PropertyValue propertyValue)
        {
            var pv = new PropertyValueWithMetadata();
            pv.PropertyDef = propertyValue.PropertyDef;
            if (propertyValue.Value.IsNULL())
            {
                pv.Value.SetValueToNULL(propertyValue.Value.DataType);
                return pv;
            }
            switch (propertyValue.Value.DataType)
            {
                case MFDataType.MFDatatypeLookup:
                    pv.Value.SetValueToLookup(propertyValue.Value.GetValueAsLookup().ToLookupWithMetadata());
                    break;
                case MFDataType.MFDatatypeMultiSelectLookup:
                    pv.Value.SetValueToMultiSelectLookup(propertyValue.Value.GetValueAsLookups().ToLookupsWithMetadata());
                    break;
                default:
                    pv.Value.SetValue(propertyValue.Value.DataType, propertyValue.Value.Value);
                    break;
            }
            return pv;
        }


        /// <summary>
        /// Chooses between the two reference forms: an unmanaged reference takes the external
        /// repository name and object ID, and any other lookup takes the numeric item ID.
        /// </summary>
        public static Lookup ToLookup(this LookupWithMetadata lookupWithMetadata)
        {
            var lookup = new LookupClass();

            if (lookupWithMetadata.IsUnmanagedReference())
            {
                lookup.ExternalRepositoryName = lookupWithMetadata.ExternalRepositoryName;
                lookup.ExternalRepositoryObjectID = lookupWithMetadata.ExternalRepositoryObjectID;
            }
            else
            {
                lookup.Item = lookupWithMetadata.Item;
            }
            // Remove display value and guid
            lookup.DisplayValue = null;
            lookup.ItemGUID = null;
            // The returned lookup identifies its object only through the ID or the external
            // reference set above.
            return lookup;
        }

        /// <summary>
        /// Unlike ToLookup, this also copies ObjectType; it then chooses the same reference form
        /// and clears the display value and GUID.
        /// </summary>
        public static LookupWithMetadata ToLookupWithMetadata(this Lookup lookup)
        {
            var lookupWithMetadata = new LookupWithMetadataClass();

            lookupWithMetadata.ObjectType = lookup.ObjectType;

            if (lookup.IsUnmanagedReference())
            {
                lookupWithMetadata.ExternalRepositoryName = lookup.ExternalRepositoryName;
                lookupWithMetadata.ExternalRepositoryObjectID = lookup.ExternalRepositoryObjectID;
            }
            else
            {
                lookupWithMetadata.Item = lookup.Item;
            }

            // Remove display value and guid
            lookupWithMetadata.DisplayValue = null;
            lookupWithMetadata.ItemGUID = null;

            return lookupWithMetadata;
        }

        /// <summary>
        /// Adds each converted element at the next index (0, 1, 2 and so on), so the result keeps
        /// the source order; an empty source gives an empty Lookups.
        /// </summary>
        public static Lookups ToLookups(this LookupsWithMetadata lookupsWithMetadata)
        {
            var lookups = new LookupsClass();
            var index = 0;
            foreach (var l in lookupsWithMetadata)
            {
                // The enumerator yields object, so each element is cast to LookupWithMetadata
                // before it is converted.
                lookups.Add(index, ((LookupWithMetadata)l).ToLookup());
                index++;
            }
            return lookups;
        }

        /// <summary>
        /// Rebuilds the collection in the same order in the other direction, converting each Lookup
        /// with ToLookupWithMetadata.
        /// </summary>
        public static LookupsWithMetadata ToLookupsWithMetadata(this Lookups lookups)
        {
            var lookupsWithMetadata = new LookupsWithMetadataClass();
            var index = 0;
            foreach (var l in lookups)
            {
                lookupsWithMetadata.Add(index, ((Lookup)l).ToLookupWithMetadata());
                index++;
            }
            return lookupsWithMetadata;
        }
    }
}
