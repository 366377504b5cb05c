/*
 * Lookup extends the item identity of ItemInfo with an ObjVerVersion, so a value-list reference
 * can point at a specific or the latest version. The constructors build it from an item plus a
 * version, from value-list and item numbers, from external repository ids, or from another lookup.
 * Private properties pass the version's fields through as the data members version,
 * externalVersion, sortKey and versionSpecifier, and each public ShouldSerialize method defers to
 * the version's own rule. Equals and GetHashCode add the version to the base item comparison.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
    /// <summary>
    /// Reference to item in a value list.
    /// Aggregation of CMF_ItemInfo and CMF_VersionInfo
    /// </summary>
    [Serializable]
    [DataContract]
    [NativeType("CMF_Lookup")]
    public class Lookup : ItemInfo
    {
        /// <summary>
        /// This has no DataMember attribute, so its fields are serialized only through the private
        /// forwarding properties below. The Latest default means that a lookup built without a
        /// version refers to the latest version.
        /// </summary>
        [NativeMember(FieldName = "ovversion")]
        public ObjVerVersion Version { get; set; } = new ObjVerVersion() { VersionSpecifier = ObjVerVersionType.Latest };

        public Lookup()
        {

        }

        public Lookup(ItemInfo itemInfo, ObjVerVersion version)
            : base(itemInfo)
        {
            // The caller's instance is stored by reference, unlike the copy constructor, so later
            // changes to that version show up in this lookup too.
            this.Version = version;
        }

        public Lookup(int valueList, int item, string name)
        {
            // This fills the ObjID created by ItemInfo, and the version stays at the Latest
            // default.
            this.ObjID.Type = valueList;
            this.ObjID.ID = item;
            this.Name = name;
        }

        public Lookup(int valueList, string repositoryName, string repositoryItemId, string name)
        {
            // The ID is left at zero because an external item is identified by its repository ids.
            this.ObjID.Type = valueList;
            this.ObjID.RepositoryItemId = repositoryItemId;
            this.ObjID.RepositoryConnectionId = repositoryName;
            this.Name = name;
        }

        public Lookup(Lookup source)
            : base(source)
        {
            // The version is cloned, while the base constructor shares ObjID, ExtIdInfo and
            // ItemFlags by reference.
            this.Version = new ObjVerVersion(source.Version);
        }

        #region MFilesAPI.Common.ObjVerVersion

        /// <summary>
        /// The internal version number (zero-based). It is 0 for the
        /// initial version, 1 for the second version, and so on. 
        /// </summary>
        [DataMember(Name = "version")]
        private int VersionId
        {
            get { return this.Version.Version; }
            set { this.Version.Version = value; }
        }
        public bool ShouldSerializeVersionId()
        {
            // The version number is written only for a Specific version without an external id, so
            // a default Latest lookup emits no version field.
            return this.Version.ShouldSerializeVersion();
        }

        /// <summary>
        /// External version number. Null for internal objects.
        /// </summary>
        [DataMember(Name = "externalVersion")]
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

        public override bool Equals(object obj)
        {
            var other = obj as Lookup;
            if (other == null)
                return false;

            // The base call compares the ItemInfo fields, and ObjVerVersion.Equals then ignores
            // SortKey, so two versions that differ only in sort key are equal.
            if (!base.Equals(obj))
                return false;

            if (!Version.Equals(other.Version))
                return false;

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode() * 23 + Version.GetHashCode();
        }
    }

}
