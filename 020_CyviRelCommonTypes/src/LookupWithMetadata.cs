/*
 * Extends ItemInfo with an object version and a TypedValueMetadata. The version lives in one
 * ObjVerVersion object. Private data-member properties expose its fields as flat serialized
 * members named version, externalVersion, sortKey and versionSpecifier. Each has a ShouldSerialize
 * method that defers to the matching check on Version. Metadata is created empty on first read, so
 * Equals and GetHashCode can call it without a null test.
 */
using System;
using System.Runtime.Serialization;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
	/// <summary>
	/// A lookup that includes some more data, serializable to JSON for REST
	/// </summary>
	[Serializable]
	[DataContract]
	[NativeType("CMF_LookupWithMetadata")]
	public class LookupWithMetadata
		: ItemInfo
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public LookupWithMetadata()
			: base()
		{
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public LookupWithMetadata(ItemInfo itemInfo, ObjVerVersion version, TypedValueMetadata metadata = null)
			: base(itemInfo)
		{
			// The passed version object is kept as is, not cloned, unlike in the copy constructor.
			this.Version = version;
			this.Metadata = metadata;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public LookupWithMetadata(int valueList, int item, string name, TypedValueMetadata metadata = null)
			: base()
		{
			// Version keeps its initializer value with a Latest specifier.
			this.ObjID.Type = valueList;
			this.ObjID.ID = item;
			this.Name = name;
			this.Metadata = metadata;
		}

		/// <summary>
		/// Sets repository identifiers instead of a numeric item ID; Version stays at the Latest
		/// default.
		/// </summary>
		public LookupWithMetadata(int valueList, string repositoryName, string repositoryItemId, string name, TypedValueMetadata metadata = null)
		{
			this.ObjID.Type = valueList;
			this.ObjID.RepositoryItemId = repositoryItemId;
			this.ObjID.RepositoryConnectionId = repositoryName;
			this.Name = name;
			this.Metadata = metadata;
		}

		/// <summary>
		/// Copy constructor
		/// </summary>
		public LookupWithMetadata(LookupWithMetadata source, TypedValueMetadata metadata = null)
			: base(source)
		{
			// The source's version is cloned, but metadata comes only from the argument, so the
			// source's metadata is not carried over. A null argument reads back as a new empty
			// object.
			this.Version = new ObjVerVersion(source.Version);
			this.Metadata = metadata;
		}

		#region Version

		/// <summary>
		/// The object's version details.
		/// </summary>
		[NativeMember(FieldName = "ovversion")]
		public ObjVerVersion Version { get; set; } = new ObjVerVersion { VersionSpecifier = ObjVerVersionType.Latest };

		/// <summary>
		/// The version number of the object.
		/// </summary>
		[DataMember(Name = "version")]
		private int VersionId
		{
			// Reads and writes pass straight through to Version, so deserializing this member
			// updates the shared version object.
			get { return this.Version.Version; }
			set { this.Version.Version = value; }
		}

		/// <summary>
		/// The method is named after VersionId so that a serializer following the ShouldSerialize
		/// naming pattern can omit the member.
		/// </summary>
		public bool ShouldSerializeVersionId()
		{
			return this.Version.ShouldSerializeVersion();
		}

		/// <summary>
		/// The version id in repository objects.
		/// Please consider this experimental.
		/// </summary>
		[DataMember(Name = "externalVersion")]
		private string RepositoryObjectVersionId
		{
			get
			{
				return this.Version.RepositoryObjectVersionId;
			}
			set
			{
				this.Version.RepositoryObjectVersionId = value;
			}
		}

		public bool ShouldSerializeRepositoryObjectVersionId()
		{
			return this.Version.ShouldSerializeRepositoryObjectVersionId();
		}

		/// <summary>
		/// The database-specific sort key for the object version.
		/// </summary>
		[DataMember(Name = "sortKey")]
		private long SortKey
		{
			get { return Version.SortKey; }
			set { Version.SortKey = value; }
		}

		public bool ShouldSerializeSortKey()
		{
			return Version.ShouldSerializeSortKey();
		}

		#endregion

		#region VersionSpecifier

		[DataMember(Name = "versionSpecifier")]
		private ObjVerVersionType VersionSpecifier
		{
			get { return this.Version.VersionSpecifier; }
			set
			{
				this.Version.VersionSpecifier = value;
			}
		}

		public bool ShouldSerializeVersionSpecifier()
		{
			return this.Version.ShouldSerializeVersionSpecifier();
		}

		#endregion

		#region Equals and GetHashCode

		/// <summary>
		/// Indicates whether the specified objects are equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			var other = obj as LookupWithMetadata;
			if (other == null)
				return false;

			// base.Equals receives the original object and compares the ItemInfo fields.
			if (!base.Equals(obj))
				return false;

			if (!this.Version.Equals(other.Version))
				return false;

			// Metadata is never null on either side, because the getter creates it on demand.
			if (!Metadata.Equals(other.Metadata))
				return false;

			return true;
		}

		public override int GetHashCode()
		{
			return (((base.GetHashCode() * 23) + this.Version.GetHashCode()) * 23 + this.Metadata.GetHashCode());
		}

		#endregion

		#region Metadata

		private TypedValueMetadata metadata = null;

		[DataMember(Name = "metadata")]
		public TypedValueMetadata Metadata
		{
			get
			{
				// Because of this, a null assigned through the setter reads back as a new empty
				// object rather than null.
				if (this.metadata == null)
				{
					this.metadata = new TypedValueMetadata();
				}

				return this.metadata;
			}

			set
			{
				this.metadata = value;
			}
		}

		#endregion
	}
}
