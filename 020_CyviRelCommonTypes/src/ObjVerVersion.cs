using CyviRel.Common.Types.Attributes;
using System;
using System.Runtime.Serialization;

namespace CyviRel.Common.Types
{
    /// <summary>
    /// Internal or external version of an object.
    /// </summary>
    [DataContract]
    [NativeType("CMF_ObjVerVersion", Prefix = "version")]
    public class ObjVerVersion
    {
        #region Creator methods

        /// <summary>
        /// Creates a new version specifier to a version that resides in the vault.
        /// </summary>
        /// <param name="version">Version number.</param>
        /// <returns>The object version version.</returns>
        public static ObjVerVersion Managed(int version)
        {
            // Only the internal number is set, so ShouldSerializeVersion returns true and the
            // external members are left out.
            return new ObjVerVersion()
            {
                Version = version,
                VersionSpecifier = ObjVerVersionType.Specific,
            };
        }

        /// <summary>
        /// Creates a new version specifier to a version that resides in an external repository.
        /// </summary>
        /// <param name="externalRepositoryObjectVersionId">External repository object version ID.</param>
        /// <param name="sortKey">Version sort key.</param>
        /// <returns>The object version.</returns>
        public static ObjVerVersion Unmanaged(string externalRepositoryObjectVersionId, long sortKey)
        {
            // Setting the external id with Specific makes the external id and sort key serialize
            // and suppresses the internal number.
            return new ObjVerVersion()
            {
                RepositoryObjectVersionId = externalRepositoryObjectVersionId,
                VersionSpecifier = ObjVerVersionType.Specific,
                SortKey = sortKey,
            };
        }

        /// <summary>
        /// Creates a new object version that points to the latest version.
        /// </summary>
        /// <returns>The object version.</returns>
        public static ObjVerVersion Latest()
        {
            // With Latest, none of Version, the external id or the sort key are serialized. Only
            // the specifier is written.
            return new ObjVerVersion()
            {
                VersionSpecifier = ObjVerVersionType.Latest,
            };
        }

        #endregion

        /// <summary>Default constructor</summary>
        public ObjVerVersion()
        {
        }

        /// <summary>Copy constructor</summary>
        /// <param name="source">Source object.</param>
        public ObjVerVersion(ObjVerVersion source)
        {
            // All four members are value types or immutable strings, so this copy is fully
            // independent of the source.
            this.Version = source.Version;
            this.RepositoryObjectVersionId = source.RepositoryObjectVersionId;
            this.SortKey = source.SortKey;
            this.VersionSpecifier = source.VersionSpecifier;
        }
        /// <summary>
        /// The internal version number (zero-based). It is 0 for the
        /// initial version, 1 for the second version, and so on. 
        /// </summary>
        [NativeMember(FieldName = "lInternalVersion")]
        [DataMember(Name = "version")]
        public int Version { get; set; }

        /// <summary>
        /// Determines whether <see cref="Version"/> should be serialized. Serialized only when
        /// it makes sense.
        /// </summary>
        public bool ShouldSerializeVersion()
        {
            // The internal number is written only for a specific vault version: no external id,
            // and the specifier is Specific.
            return string.IsNullOrEmpty(this.RepositoryObjectVersionId)
                && this.VersionSpecifier == ObjVerVersionType.Specific;
        }

        /// <summary>
        /// External version number. Null for internal objects.
        /// </summary>
        [NativeMember(Name = "ExternalRepositoryObjectVersionID", SetterName = "SetExternalRepositoryObjectVersionIDUnsafe", Type = "wchar_t*")]
        [DataMember(Name = "externalVersion")]
        public string RepositoryObjectVersionId { get; set; }

        /// <summary>
        /// Determines whether <see cref="RepositoryObjectVersionId"/> should be serialized. Serialized only when
        /// it makes sense.
        /// </summary>
        public bool ShouldSerializeRepositoryObjectVersionId()
        {
            // The external id is written only when it is non-empty and the specifier is Specific.
            // SortKey follows the same rule.
            return !string.IsNullOrEmpty(this.RepositoryObjectVersionId)
                && this.VersionSpecifier == ObjVerVersionType.Specific;
        }

        /// <summary>
        /// Version sort key.
        /// </summary>
        [NativeMember(FieldName = "liSortKey")]
        [DataMember(Name = "sortKey")]
        public long SortKey { get; set; }

        /// <summary>
        /// Determines whether <see cref="SortKey"/> should be serialized. Serialized only when
        /// it makes sense.
        /// </summary>
        public bool ShouldSerializeSortKey()
        {
            return !string.IsNullOrEmpty(this.RepositoryObjectVersionId)
                && this.VersionSpecifier == ObjVerVersionType.Specific;
        }
        /// <summary>
        /// Specifies the version in question. Usually
        /// <see cref="ObjVerVersionType.Specific"/>, but <see cref="ObjVerVersionType.Latest"/>
        /// is used frequently to retrieve the latest version of an object.
        /// </summary>
        [NativeMember(FieldName = "eovvt")]
        [DataMember(Name = "versionSpecifier")]
        public ObjVerVersionType VersionSpecifier { get; set; }
        /// <summary>
        /// Determines whether <see cref="VersionSpecifier"/> should be serialized. Serialized only when
        /// it makes sense.
        /// </summary>
        public bool ShouldSerializeVersionSpecifier()
        {
            // NOTE: 1.x used 0, and 2.x uses 0 and 1. Similarly, serialization should use 0 for "Specific", because in 1.x
            //       "Specific" was the default.
            return this.VersionSpecifier != ObjVerVersionType.Specific && (int)this.VersionSpecifier != 0;
        }

        /// <summary>
        /// SortKey is not compared, so two external versions with the same id but different sort
        /// keys count as equal. A null and an empty external id count as different.
        /// </summary>
        public override bool Equals(object obj)
        {
            var value = obj as ObjVerVersion;
            if (value == null)
                return false;

            return this.RepositoryObjectVersionId == value.RepositoryObjectVersionId
                && this.Version == value.Version
                && this.VersionSpecifier == value.VersionSpecifier;
        }

        public override int GetHashCode()
        {
            // Hashes the same three members as Equals and leaves SortKey out to stay consistent
            // with it.
            return (((unchecked(17 * 23)
                + (null != this.RepositoryObjectVersionId ? this.RepositoryObjectVersionId.GetHashCode() : 0)) * 23
                + this.Version) * 23
                + this.VersionSpecifier.GetHashCode());
        }
    }
}
