using System;
using CyviRel.Common.Types;
using System.Runtime.Serialization;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types {
    [NativeType("CMF_PropertyValueSuggestion")]
    [DataContract]
    // Represents a suggested value for a property.
    public class PropertyValueSuggestion {
        [DataMember]
        // Specifies the affected property which is being reviewed.
        public int PropertyDef {
            get;
            set;
        }

        [DataMember]
        // Specifies the typed value suggester used by the automatic value suggester.
        public TypedValue Value {
            get;
            set;
        } = new TypedValue();

        [DataMember]
        // Specifies the confidence of the suggested value, between 0 and 1. 
        public float Quality {
            get;
            set;
        }

        [DataMember]
        // Returns true if the suggested value is from the configured knowledge base or a dictionary. 
        // Returns false if the suggested value is based on sophisticated guesswork.
        public bool IsFact {
            get;
            set;
        }

        [DataMember]
        // Specifies if the suggested value was populated by a work-in-progress new object.
        public bool CreatesNewValue {
            get;
            set;
        }

        [DataMember]
        // Specifies an identification for any linked objects referenced by the suggested value or a display string of the suggested value.
        public string DisplayValue {
            get;
            set;
        }

        [DataMember]
        // Specifies the reasoning behind the suggested value.
        public String Reason {
            get;
            set;
        }

        [DataMember]
        // Specifies suggested values for the new object being populated. 
        public PropertyValueSuggestionCollection NewObjectPropertyValueSuggestions {
            get;
            set;
        } = new PropertyValueSuggestionCollection();

        // Creates a property value suggestion using an initial value.
        public PropertyValueSuggestion(string displayValue, PropertyValue value, float quality, bool isFact, string reason) {
            // Copies the property id and typed value out of the given property value, so a null
            // value throws here; CreatesNewValue is always false for suggestions built this way.
            PropertyDef = value.PropertyDef;
            DisplayValue = displayValue;
            Value = value.Value;
            Quality = quality;
            IsFact = isFact;
            CreatesNewValue = false;
            Reason = reason;
        }

        // Creates a new property value suggestion.
        public PropertyValueSuggestion(int propertyDef, string displayValue, float quality, bool isFact, bool createsNewValue, string reason) {
            PropertyDef = propertyDef;
            DisplayValue = displayValue;
            Quality = quality;
            IsFact = isFact;
            CreatesNewValue = createsNewValue;
            Reason = reason;
        }

        // Creates a new PropertyValueSuggestion.
        public PropertyValueSuggestion() { }
    }
}
