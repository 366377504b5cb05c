using System;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
	/// <summary>
	/// A collection of external objects.
	/// </summary>
	[NativeType("CMF_ExternalQuickIndexingObjectArray", ArrayItemsName = "Objects")]
	public class ExternalQuickIndexingObjectCollection : System.Collections.ObjectModel.Collection<ExternalQuickIndexingObject>
	{
		/// <summary>
		/// Creates a new collection.
		/// </summary>
		public ExternalQuickIndexingObjectCollection()
		{
		}
	}

	/// <summary>
	/// Identifier of an external object.
	/// </summary>
	[DataContract]
	[NativeType("CMF_ExternalRepositoryID")]
	public class ExternalRepositoryID
	{
		#region Constructors

		/// <summary>
		/// Default constructor is required for serialization.
		/// </summary>
		public ExternalRepositoryID()
		{
		}
		/// <summary>
		/// Copy constructor.
		/// </summary>
		/// <param name="source">Source.</param>
		public ExternalRepositoryID(ExternalRepositoryID source)
			: this(source.RepositoryConnectionId, source.RepositoryItemId)
		{
		}
		/// <summary>
		/// Creates a new external repository ID 
		/// </summary>
		/// <param name="repositoryConnectionId">Connection to repository.</param>
		/// <param name="repositoryItemId">ID of item.</param>
		public ExternalRepositoryID(string repositoryConnectionId, string repositoryItemId)
		{
			// Both values are stored as given; null or empty strings are accepted, and an empty
			// connection ID makes the instance read as uninitialized.
			RepositoryConnectionId = repositoryConnectionId;
			RepositoryItemId = repositoryItemId;
		}

		#endregion Constructors

		/// <summary>
		/// The repository connection ID
		/// </summary>
		[NativeMember(Name = "Repository", SetterName = "SetRepositoryUnsafe")]
		[DataMember(Name = "externalSystem")]
		public string RepositoryConnectionId { get; set; }

		/// <summary>
		/// The item (object) ID
		/// </summary>
		[NativeMember(Name = "ID", SetterName = "SetIDUnsafe")]
		[DataMember(Name = "externalId")]
		public string RepositoryItemId { get; set; }

		#region Utility
		/// <summary>
		/// Whether this is the default.
		/// This corresponds to one which is uninitialized.
		/// </summary>
		[NativeMember(Ignore = true)]
		public bool IsUninitialized
		{
			// Only the connection ID decides this; an ID with an item ID but no connection still
			// counts as uninitialized.
			get
			{
				// Both null and empty count as unset, so a default-constructed instance and one
				// built with empty strings look the same here.
				return string.IsNullOrEmpty(RepositoryConnectionId);
			}
		}
		#endregion
	}

	/// <summary>
	/// An object in the external index.
	/// </summary>
	[NativeType("CMF_ExternalQuickIndexingObject")]
	[DataContract]
	[Serializable]
	public class ExternalQuickIndexingObject
	{
		/// <summary>
		/// Timestamp
		/// </summary>
		[NativeMember(FieldName = "liTimestamp")]
		[DataMember(Name = "timestamp")]
		public long Timestamp { get; set; }
		/// <summary>
		/// Object ID.
		/// </summary>
		[NativeMember(Name = "PrimaryID")]
		[DataMember(Name = "primaryId")]
		public ObjID ID { get; set; } = new ObjID();
	}

	/// <summary>
	/// Capability flags of a view (one view represented by one folder in a full text result set).
	/// </summary>
	[DataContract]
	[NativeType("FOLDERCAPABILITYFLAG", IsEnum = true)]
	public class FolderCapabilityFlags
	{
		/// <summary>
		/// Whether the underlying full-text search query supports a search within the results of the view.
		/// </summary>
		[NativeEnumValue("CAN_HAVE_SEARCH_IN_VIEW", 1u)]
		[DataMember(EmitDefaultValue = false)]
		public bool CanHaveSearchInView { get; set; }
	}
}
