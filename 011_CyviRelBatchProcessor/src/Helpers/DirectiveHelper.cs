using CyviRel.AIVaultAppFramework.Helpers;
using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.BatchProcessor.Models;
using SolviVio.Configuration;
using MFilesAPI;

namespace CyviRel.BatchProcessor.Helpers
{
    /// <summary>
    /// Converts property values into JSON-friendly structs and back, so they can be stored and
    /// restored.
    /// </summary>
    public class DirectiveHelper
    {

        /// <summary>
        /// Used to serialize and deserialize the property values.
        /// </summary>
        public struct PropertyValueJA {

            /// <summary>
            /// The property definition ID of the source object version.
            /// </summary>
            public int PropertyDef { get; set; }

            /// <summary>
            /// The property's value.
            /// </summary>
            public SolviVio.Configuration.JsonAdaptor.TypedValueJA TypedValue { get; set; }

            /// <summary>
            /// Method to deserialize.
            /// </summary>
            /// <returns></returns>
            public PropertyValue Deserialize()
            {
                // The property definition ID is copied unchanged, so a value keeps its meaning
                // only in a vault with the same definition IDs.
                PropertyValue propvalue = new PropertyValue();

                // Set the id
                propvalue.PropertyDef = this.PropertyDef;

                // Transform the value of type typedValueJA to typedValue.
                propvalue.TypedValue = this.TypedValue.ToApiObject(null);

                return propvalue;
            }

            /// <summary>
            /// Serialize property value into this struct.
            /// </summary>
            /// <param name="propertyValue">the MSF PropertyValue.</param>
            public PropertyValueJA Serialize(PropertyValue propertyValue)
            {
                // Set the id
                this.PropertyDef = propertyValue.PropertyDef;

                // Transform the value of typedValue to type typedValueJA.
                this.TypedValue = new SolviVio.Configuration.JsonAdaptor.TypedValueJA(propertyValue.TypedValue);

                // This is a struct and "this" is a copy inside the method. Callers must use the
                // returned value, because the caller's own variable may not show the change when
                // it is read-only or a temporary.
                return this;
            }
        }


        /// <summary>
        /// Used to serialize and deserialize the property values.
        /// </summary>
        public struct PropertyValueWithMetadataJA
        {

            /// <summary>
            /// The property definition ID of the source object version.
            /// </summary>
            public int PropertyDef { get; set; }

            /// <summary>
            /// The property's value with metadata.
            /// </summary>
            public Models.JsonAdaptor.TypedValueWithMetadataJA TypedValueWithMetadata { get; set; }

            /// <summary>
            /// Method to deserialize.
            /// </summary>
            /// <returns></returns>
            public PropertyValueWithMetadata Deserialize()
            {
                // The value is rebuilt from the stored metadata. ToApiObject is given null here,
                // as it is in PropertyValueJA.
                PropertyValueWithMetadata propvalue = new PropertyValueWithMetadata
                {
                    PropertyDef = this.PropertyDef,
                    Value = this.TypedValueWithMetadata.ToApiObject(null)
                };

                return propvalue;
            }

            /// <summary>
            /// Serialize property value into this struct.
            /// </summary>
            /// <param name="propertyValue">the MSF PropertyValue.</param>
            public PropertyValueWithMetadataJA Serialize(PropertyValueWithMetadata propertyValue)
            {
                // Set the id
                this.PropertyDef = propertyValue.PropertyDef;

                // Store the value with its metadata.
                this.TypedValueWithMetadata = new Models.JsonAdaptor.TypedValueWithMetadataJA(propertyValue.Value);

                // The result is returned for the same reason as PropertyValueJA.Serialize: callers
                // should use it rather than rely on the struct being changed in place.
                return this;
            }
        }
    }
}
