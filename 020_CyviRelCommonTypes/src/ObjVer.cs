using System;
using System.Runtime.Serialization;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
    /// <summary>
    /// Identification of a versioned object.
    /// </summary>
    [DataContract]
    [NativeType("CMF_ObjVer")]
    public class ObjVer : ObjID
    {
        #region Constructors and factories

        /// <summary>
        /// Creates a new ID to an object that resides in the vault.
        /// </summary>
        /// <param name="type">Object type.</param>
        /// <param name="id">Object ID.</param>
        /// <param name="version">Object version.</param>
        /// <returns>The object version ID.</returns>
        public static ObjVer Managed(int type, int id, int version)
        {
            // Managed version ids use a specific internal version number, never Latest.
            return new ObjVer()
            {
                Type = type,
                ID = id,
                Version = ObjVerVersion.Managed(version),
            };
        }

        /// <summary>
        /// Creates a new ID to an object version that resides in an external repository.
        /// </summary>
        /// <param name="type">Object type.</param>
        /// <param name="externalRepositoryName">A name of the external repository, as configured in the server.</param>
        /// <param name="externalRepositoryObjectId">External repository object ID.</param>
        /// <param name="externalRepositoryObjectVersionId">External repository object version ID.</param>
        /// <param name="versionSortKey">Version sort key.</param>
        /// <returns></returns>
        public static ObjVer Unmanaged(int type, string externalRepositoryName, string externalRepositoryObjectId, string externalRepositoryObjectVersionId, long versionSortKey)
        {
            return new ObjVer()
            {
                Type = type,
                RepositoryConnectionId = externalRepositoryName,
                RepositoryItemId = externalRepositoryObjectId,
                Version = ObjVerVersion.Unmanaged(externalRepositoryObjectVersionId, versionSortKey),
            };

        }

        #endregion


        /// <summary>
        /// The explicit assignment repeats the property initializer, so Version is never null after
        /// construction.
        /// </summary>
        public ObjVer()
        {
            this.Version = new ObjVerVersion();
        }

        /// <summary>
        /// The version is deep-copied, but the id fields are copied by value, so later changes to
        /// objId are not seen here.
        /// </summary>
        public ObjVer(ObjID objId, ObjVerVersion version)
        {
            this.Type = objId.Type;
            this.ID = objId.ID;
            this.RepositoryConnectionId = objId.RepositoryConnectionId;
            this.RepositoryItemId = objId.RepositoryItemId;
            this.Version = new ObjVerVersion(version);
        }

        /// <summary>
        /// Version of this object.
        /// </summary>
        [NativeMember(Name = "Version")]
        public ObjVerVersion Version { get; set; } = new ObjVerVersion();

        #region MFilesAPI.Common.ObjVerVersion

        /// <summary>
        /// The internal version number (zero-based). It is 0 for the
        /// initial version, 1 for the second version, and so on. 
        /// </summary>
        [DataMember(Name = "version")]
        private int VersionId
        {
            // These private members flatten Version into the data contract under the same names as
            // ObjVerVersion's own members.
            get { return this.Version.Version; }
            set { this.Version.Version = value; }
        }
        public bool ShouldSerializeVersionId()
        {
            return this.Version.ShouldSerializeVersion();
        }

        /// <summary>
        /// External version number. Null for internal objects.
        /// </summary>
        [DataMember(Name = "externalVersion")]
        [NativeMember(Name = "ExternalRepositoryObjectVersionID")]
        private string RepositoryObjectVersionId
        {
            get { return this.Version.RepositoryObjectVersionId; }
            set { this.Version.RepositoryObjectVersionId = value; }
        }
        public bool ShouldSerializeRepositoryObjectVersionId()
        {
            return this.Version.ShouldSerializeRepositoryObjectVersionId();
        }

        /// <summary>
        /// Version sort key.
        /// </summary>
        [DataMember(Name = "sortKey")]
        private long SortKey
        {
            get { return this.Version.SortKey; }
            set { this.Version.SortKey = value; }
        }
        public bool ShouldSerializeSortKey()
        {
            return this.Version.ShouldSerializeSortKey();
        }

        /// <summary>
        /// Specifies the version in question. Usually
        /// <see cref="ObjVerVersionType.Specific"/>, but <see cref="ObjVerVersionType.Latest"/>
        /// is used frequently to retrieve the latest version of an object.
        /// </summary>
        [DataMember(Name = "versionSpecifier")]
        private ObjVerVersionType VersionSpecifier
        {
            get { return this.Version.VersionSpecifier; }
            set { this.Version.VersionSpecifier = value; }
        }
        public bool ShouldSerializeVersionSpecifier()
        {
            return this.Version.ShouldSerializeVersionSpecifier();
        }
        #endregion

        /// <summary>
        /// Needs the ObjID part to be equal and the version to be equal. Like ObjID, a null
        /// argument returns false before the reference check.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as ObjVer;
            if (other == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            if (!base.Equals(obj))
                return false;

            if (!this.Version.Equals(other.Version))
                return false;

            return true;
        }

        public override int GetHashCode()
        {
            // Uses 13 where the base uses 23. This only affects distribution, not correctness.
            return base.GetHashCode() * 13 + this.Version.GetHashCode();
        }

        /// <summary>
        /// DataContractSerializer skips constructors, so Version would be null when the flattened
        /// version members are set. Creating it here keeps those setters from throwing.
        /// </summary>
        [OnDeserializing]
        protected void OnDeserializing(StreamingContext context)
        {
            // Runs before any member is assigned, so the flattened setters always find a Version
            // to write into.
            if (this.Version == null)
                this.Version = new ObjVerVersion();
        }
    }
}
