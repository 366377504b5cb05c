using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Value of a text property.
    /// </summary>
    [Serializable]
    public class TextPropertyValue : PropertyValue
    {
        /// <summary>
        /// Property value.
        /// </summary>
        public string Value { get; }

        /// <inheritdoc />
        public override string DisplayValue => Value;

        /// <summary>
        /// Value may be null; DisplayValue then returns null as well.
        /// </summary>
        public TextPropertyValue( string name, string value )
            : base( name )
        {
            this.Value = value;
        }
    }
}
