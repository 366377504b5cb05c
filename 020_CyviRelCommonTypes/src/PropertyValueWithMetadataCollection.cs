/*
 * Mutable list of PropertyValueWithMetadata items, tagged for native mapping with an array attach
 * method name. The enumerable constructor copies the input through ToList, so later changes to the
 * source do not reach the collection, and a null source throws.
 */
using System.Collections.Generic;
using CyviRel.Common.Types.Attributes;
using System.Collections.ObjectModel;
using System.Linq;

namespace CyviRel.Common.Types {
    [NativeType("CMF_PropertyValueWithMetadataArray", ArrayAttachMethod = "AttachPropertyValuesWithMetadata")]
    public class PropertyValueWithMetadataCollection : Collection<PropertyValueWithMetadata> {

        // Creates a new PropertyValueWithMetadataCollection.
        public PropertyValueWithMetadataCollection() { }

        // Creates a new PropertyValueWithMetadataCollection with initial values.
        public PropertyValueWithMetadataCollection(IEnumerable<PropertyValueWithMetadata> values) : base(values.ToList()) { }
    }
}
