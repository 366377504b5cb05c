/*
 * Identity pairing an object with one of its file versions. The base Id is the file version's Id,
 * while equality and hashing use both parts.
 */
using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Structure to identify an object and its file.
    /// </summary>
    [Serializable]
    public class ObjectFileVersionIdentity : Identity
    {
        public ObjectIdentity ObjectIdentity { get; }

        public FileVersionIdentity FileVersionIdentity { get; }

        /// <summary>
        /// fileVersionIdentity must not be null, because its Id is read before the body runs.
        /// </summary>
        public ObjectFileVersionIdentity( ObjectIdentity objectIdentity, FileVersionIdentity fileVersionIdentity )
            : base( fileVersionIdentity.Id )
        {
            this.ObjectIdentity = objectIdentity;
            this.FileVersionIdentity = fileVersionIdentity;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is ObjectFileVersionIdentity objIdentity))
                return false;
            return objIdentity.ObjectIdentity.Equals(this.ObjectIdentity) && objIdentity.FileVersionIdentity.Equals(this.FileVersionIdentity);
        }

        public override int GetHashCode()
        {
            // Adds the object hash to 15 times the file hash; overflow wraps unless the project
            // compiles with overflow checking.
            return this.ObjectIdentity.GetHashCode() + 15 * this.FileVersionIdentity.GetHashCode();
        }

    }
}
