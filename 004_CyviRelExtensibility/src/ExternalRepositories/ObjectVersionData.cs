using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Object version data class.
    /// </summary>
    [Serializable]
    public class ObjectVersionData
    {
        /// <summary>
        /// Gets or sets an object version identity, including the version identifier.
        /// Enables you to supply <see cref="ObjectVersionIdentity"/> instances to M-Files.
        /// </summary>
        public ObjectVersionIdentity Identity { get; }

        /// <summary>
        /// This backing field lets the setter replace null with an empty info. After construction
        /// the getter therefore never returns null.
        /// </summary>
        private ObjectVersionInfo objectVersionInfo;

        /// <summary>
        /// Gets and sets an object version information.
        /// </summary>
        public ObjectVersionInfo ObjectVersionInfo
        {
            get
            {
                return this.objectVersionInfo;
            }
            set
            {
                // Assigning null creates an empty info bound to this Identity. Because of that,
                // the null branch in IsValid is not reached.
                if (value == null)
                {
                    // Creating empty version info with only identity.
                    this.objectVersionInfo = new ObjectVersionInfo(this.Identity, null, null);
                }
                else
                {
                    this.objectVersionInfo = value;
                }
            }
        }

        /// <summary>
        /// Object version properties.
        /// </summary>
        public PropertyValueCollection Properties { get; set; }

        /// <summary>
        /// Permissions that should be applied to the object version.
        /// This may be left to null, or specified partially.
        /// </summary>
        public ObjectPermissionsCollection Permissions { get; set; }

		/// <summary>
		/// Information on which class and property indexes should this version of an object be part of.
		/// </summary>
		public IndexingInfo IndexingInfo { get; set; }

        /// <summary>
        /// Gets or sets an optional location informatoin about this object version in the external repository.
        /// </summary>
        public Location Location { get; set; }

        /// <summary>
        /// Checks whether or not the object version data is valid.
        /// This means that <see cref="ObjectVersionInfo"/> exists and is valid and that the identities in the object and object version data match.
        /// </summary>
        public bool IsValid()
        {
            // ObjectVersionInfo is required.
            if (this.ObjectVersionInfo == null)
            {
                return false;
            }

            // ObjectVersionInfo must be valid
            if (!this.ObjectVersionInfo.IsValid())
            {
                return false;
            }

            // Identities must match.
            if ((Identity)(this.Identity) != (Identity)(this.ObjectVersionInfo.Identity))
            {
                // The casts make this use the == defined for Identity, not any equality defined on
                // ObjectVersionIdentity.
                return false;
            }

			// We are fine.
            return true;
        }

		/// <summary>
		/// Constructs an object version.
		/// This creates an empty object version info based on the given identity.
		/// </summary>
		/// <param name="identity">Object version identity.</param>
		public ObjectVersionData(ObjectVersionIdentity identity)
        {
            this.Identity = identity;
            // Goes through the setter, giving an empty info that carries the same identity.
            this.ObjectVersionInfo = new ObjectVersionInfo(identity, null, null);
        }

        /// <summary>
        /// Constructs an object version information with the given version info.
        /// </summary>
        /// <param name="objectInfo">The object information.</param>
        public ObjectVersionData(ObjectVersionInfo objectInfo)
        {
            // objectInfo must not be null. Taking its identity keeps IsValid's identity check
            // satisfied until ObjectVersionInfo is replaced.
            this.Identity = objectInfo.Identity;
            this.ObjectVersionInfo = objectInfo;
        }

        /// <summary>
        /// Copies the object version data to another instance.
        /// </summary>
        /// <param name="target">The target to copy to.</param>
        public void CopyTo(ObjectVersionData target)
        {
            // Only references are copied, so Properties and Permissions are shared afterwards.
            // Identity is not copied. If the copied info carries a different
            // identity, the target's IsValid returns false.
            target.Location = this.Location;
            target.IndexingInfo = this.IndexingInfo;
            target.ObjectVersionInfo = this.ObjectVersionInfo;
            target.Permissions = this.Permissions;
            target.Properties = this.Properties;
        }
    }
}
