using System;
using System.Collections.Generic;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.JsonEditor;

namespace SolviVio.Configuration
{
    /// <summary>
    /// Specifies the value options to use for the value editor.
    /// </summary>
    public class ValueOptionsAttribute
        : Attribute,
        IStableValueOptionsProvider
    {
        /// <summary>
        /// The type to use as the value options resource.
        /// </summary>
        public Type Type { get; protected set; }

        /// <summary>
        /// Constructor - specifies the provider type to use.
        /// </summary>
        public ValueOptionsAttribute(Type type)
        {
            // The provider type is checked eagerly so that a bad attribute argument fails here
            // rather than when options are first requested.
            if (null == type)
                throw new ArgumentNullException("type");

            if (false == typeof(IStableValueOptionsProvider).IsAssignableFrom(type))
                throw new ArgumentException("The type must implement IStableValueOptionsProvider.");

            this.Type = type;
        }

        /// <inheritdoc />
        public IEnumerable<ValueOption> GetOptions(IConfigurationRequestContext context)
        {
            // A new provider is created on every call. The type therefore needs a public
            // parameterless constructor, and nothing is kept between calls.
            return ((IStableValueOptionsProvider)Activator.CreateInstance(this.Type)).GetOptions(context);
        }
    }
}
