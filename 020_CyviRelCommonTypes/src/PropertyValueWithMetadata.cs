using System;
using System.Collections.Generic;
using CyviRel.Common.Types;
using CyviRel.Common.Types.Attributes;
using System.Runtime.Serialization;

namespace CyviRel.Common.Types {
    [NativeType("CMF_PropertyValueWithMetadata")]
    [DataContract]
    // A single property value from PredictOptionalMetadata method containing the process metadata information.
    [Serializable]
    public class PropertyValueWithMetadata {

        // Initializes a new instance of the PropertyValueWithMetadata.
        public PropertyValueWithMetadata() {
            // Gives the value an empty default so ToString, Equals and GetHashCode can dereference
            // Value on a fresh instance.
            Value = new TypedValueWithMetadata();
        }

        // Initializes a new instance of the PropertyValueWithMetadata class with the given properties.
        public PropertyValueWithMetadata(int propertyDef, TypedValueWithMetadata value ) {
            PropertyDef = propertyDef;
            Value = value;
        }

        [DataMember]
        // Property id of the property value.
        public int PropertyDef {
            get;
            set;
        }

        [DataMember]
        // Property value.
        public TypedValueWithMetadata Value {
            get;
            set;
        }

        // Returns a human readable string representation of the instance.
        public override string ToString() {
            return string.Format(
                "[PropertyValueWithMetadata {0}, {1}:{2}]",
                this.PropertyDef,
                Value.DataType,
                Value.GetDisplayValue()
            );
        }
        
        #region Comparers
        
        // Compares to property values based on their prop id only.
        public static IEqualityComparer<PropertyValueWithMetadata> PropertyDefEqualityComparer {
            get;
        } = new PropertyValueWithMetadataComparer();

        /// Compares PropertyValues based on their property value id.
        class PropertyValueWithMetadataComparer : IEqualityComparer<PropertyValueWithMetadata> {
            public bool Equals(PropertyValueWithMetadata x, PropertyValueWithMetadata y) {
                // Throws on a null argument; callers pass non-null items only.
                return x.PropertyDef == y.PropertyDef;
            }

            public int GetHashCode(PropertyValueWithMetadata obj) {
                return obj.PropertyDef.GetHashCode();
            }
        }
        
        #endregion

        #region Equality
        /// Determines whether two instances are equal.
        public override bool Equals(object obj) {
            // Compares property id and value, so this is stricter than
            // PropertyDefEqualityComparer; a null Value on this instance throws.
            PropertyValueWithMetadata alt = obj as PropertyValueWithMetadata;
            if (alt == null)
                return false;
            else
                return
                    this.PropertyDef == alt.PropertyDef &&
                    this.Value.Equals(alt.Value)
                ;
        }

        /// Calculated the hash code of the instance.
        public override int GetHashCode() {
            // Make sure the hash code changes based on property def and value.
            unchecked {
                // With PropertyDef 5 and a value hash of 10 this gives (289 + 5) * 17 + 10 = 5008;
                // unchecked lets large values wrap instead of throwing.
                return ((17 * 17) + this.PropertyDef) * 17 + this.Value.GetHashCode();
            }
        }
        #endregion
    }
}
