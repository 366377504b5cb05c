using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Property declaration for an object type defined by a connector.
    /// </summary>
    /// <remarks>Parent by <see cref="ObjectTypeDeclaration"/>.</remarks>
    public abstract class PropertyDeclaration : System.MarshalByRefObject
    {
        /// <summary>
        /// M-Files property definition ID or null if the property is an external property.
        /// </summary>
        public abstract int? PropertyDefId { get; }

        /// <summary>
        /// Externally defined property. (The connector should not expose the same property via this and <see cref="PropertyDefId"/>).
        /// </summary>
        public abstract string ExternalProperty { get; }

        /// <summary>
        /// How to handle metadata synchronization.
        /// </summary>
        public virtual MetadataSynchronizationMode MetadataSynchronizationMode => MetadataSynchronizationMode.MigrateForManagedObjects;
    }
}
