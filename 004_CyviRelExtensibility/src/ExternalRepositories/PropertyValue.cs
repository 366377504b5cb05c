using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Value of a property.
    /// </summary>
    [Serializable]
    public abstract class PropertyValue
    {
        /// <summary>
        /// Name of the property that this value belongs to.
        /// </summary>
        public string PropertyName { get; }

        /// <summary>
        /// Value as it should be displayed to the users.
        /// </summary>
        public abstract string DisplayValue { get; }

        /// <summary>
        /// Stores the name of the property this value belongs to.
        /// </summary>
        protected PropertyValue(string property)
        {
            this.PropertyName = property;
        }

        /// <summary>
        /// Text value.
        /// </summary>
        public static TextPropertyValue Text( string name, string value )
        {
            // Shortcut for building a text value.
            return new TextPropertyValue( name, value );
        }
    }
}
