using System.Collections.Generic;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Object type declaration for a connector.
    /// </summary>
    /// <remarks>Parent is <see cref="RepositoryConnectorDeclaration"/>.</remarks>
    public abstract class ObjectTypeDeclaration : System.MarshalByRefObject
    {
        /// <summary>
        /// Object ID of the object type or null if the user creates the object type using the "New object or property" dialog.
        /// </summary>
        public abstract int? ObjectTypeId { get; }

        /// <summary>
        /// Externally defined object type code.
        /// </summary>
        public abstract string ExternalType { get; }

        /// <summary>
        /// List of properties defined for this object type.
        /// Whitelisted property definitions.
        /// Un-whitelisted property definitions will automatically become ignored.
        /// </summary>
        /// <remarks>
        /// Use <see cref="PropertyDeclaration.PropertyDefId"/> to define M-Files properties.
        /// Use <see cref="PropertyDeclaration.ExternalProperty"/> to define external or Custom Object Properties. External properties can be searched.
        /// </remarks>
        public abstract IEnumerable<PropertyDeclaration> Properties { get; }

        /// <summary>
        /// List of file extensions to filter.
        /// </summary>
        public virtual IEnumerable<ObjectFilteringOption> FilteringOptions { get; } = new List<ObjectFilteringOption>();

        /// <summary>
        /// The extensions for which ALL types of objects are imported, bypassing the normal filtering system.
        /// </summary>
        public virtual IEnumerable<ObjectFilteringOption> Whitelist { get; } = new List<ObjectFilteringOption>();
    }
}
