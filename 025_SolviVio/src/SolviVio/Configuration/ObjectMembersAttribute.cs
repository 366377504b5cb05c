using SolviVio.Configuration.JsonEditor;
using System;

namespace SolviVio.Configuration
{
    /// <summary>
    /// Attribute used to represent the provider that will generate the 
    /// members for this object.
    /// </summary>
    /// <seealso cref="System.Attribute" />
    public class ObjectMembersAttribute 
        : Attribute
    {
        /// <summary>
        /// Type of the provider.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        public Type Type { get; protected set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ObjectMembersAttribute" /> class.
        /// </summary>
        /// <param name="type">Type of the provider.</param>
        /// <exception cref="System.ArgumentNullException">type</exception>
        /// <exception cref="System.ArgumentException">Must implement IObjectEditorMembersProvider.</exception>
        public ObjectMembersAttribute(Type type)
        {
            // Checked when the attribute is constructed, so a misconfigured provider fails where
            // the attribute is applied, not later when members are generated.
            if (type == null)
                throw new ArgumentNullException(nameof(type));

            // IsAssignableFrom accepts the interface itself, implementing classes and derived
            // types; abstract types pass this check too.
            if (typeof(IObjectEditorMembersProvider).IsAssignableFrom(type) == false)
                throw new ArgumentException($"Must implement {nameof(IObjectEditorMembersProvider)}.", nameof(type));

            this.Type = type;
        }
    }
}
