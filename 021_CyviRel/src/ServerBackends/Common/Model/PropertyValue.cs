/*
 * Pairs a property definition ID with its data type and an untyped value; the data type tells
 * consumers how to read Value.
 */
using System.ComponentModel.DataAnnotations;

namespace CyviRel.ServerBackends.Common.Model
{
    public class PropertyValue : IPropertyValue
    {
        [Required]
        public int PropertyDef { get; set; }

        [Required]
        public PropertyDataType PropertyDataType { get; set; }

        public object Value { get; set; }

        /// <summary>
        /// Value is left out of the text form.
        /// </summary>
        public override string ToString()
        {
            return
                $"{nameof(PropertyDef)}={PropertyDef}, " +
                $"{nameof(PropertyDataType)}={PropertyDataType}";
        }
    }
}
