using CyviRel.Common.Types.Attributes;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace CyviRel.Common.Types
{
	/// <summary>
	/// A view or folder in an external repository, identified by an ExternalRepositoryID.
	/// </summary>
	[DataContract]
	[NativeType("CMF_ExternalView")]
	public class ExternalView
		: IHasObjID
		, IHasExternalRepositoryID
	{
		/// <summary>
		/// Serialized as "system" and read from and written to Id, so assigning a null Id makes
		/// this throw.
		/// </summary>
		[DataMember(Name = "system")]
		[NativeMember(Ignore = true)]
		public string RepositoryConnectionId
		{
			get => Id.RepositoryConnectionId;
			set => Id.RepositoryConnectionId = value;
		}

		/// <summary>
		/// Serialized as "id" and likewise stored in Id.
		/// </summary>
		[DataMember(Name = "id")]
		[NativeMember(Ignore = true)]
		public string RepositoryItemId
		{
			get => Id.RepositoryItemId;
			set => Id.RepositoryItemId = value;
		}

		/// <summary>
		/// Carries no DataMember; JSON sees it only through the two flattened properties above.
		/// </summary>
		[NativeMember(Name = "ID")]
		public ExternalRepositoryID Id { get; set; } = new ExternalRepositoryID();

		[NativeMember(Name = "ParentID")]
		public ExternalRepositoryID ParentId { get; set; } = new ExternalRepositoryID();
		
		#pragma warning disable IDE1006 // Naming Styles
		/// <summary>
		/// Display name of the view.
		/// </summary>
		[DataMember(Name = "name")]
		[NativeMember(GetterName = "AccessDisplayName", StringNullHanding = NullHandling.NotNullable)]
		public string DisplayName { get; set; }

		/// <summary>
		/// Icon as a string based ID, or null if in use shared with object type in core.
		/// </summary>
		[DataMember(Name = "iconid")]
		[NativeMember(Name = "IconID", GetterName = "AccessIconID", StringNullHanding = NullHandling.CheckForNulls)]
		public string IconId { get; set; }

		/// <summary>
		/// Object data associated with the external view. Improves performance, and should be filled in if available.
		/// </summary>
		[DataMember(Name = "objectData")]
		[NativeMember(Name = "ObjectData", IsPointer = true)]
		public ObjectVersionExWithProperties ObjectData { get; set; }

		[NativeMember(FieldName = "folderCapabilities")]
		public FolderCapabilityFlags FolderCapabilityFlags { get; set; } = new FolderCapabilityFlags();

		[NativeMember(Name = "ACL", IsPointer = true)]
		public AccessControlList Acl { get; set; } = new AccessControlList();

		public ExternalView()
		{
		}

		/// <summary>
		/// Shares the Id instance with the source and deep-copies ObjectData; ParentId, Acl and the
		/// folder flags keep their defaults.
		/// </summary>
		public ExternalView(ExternalView source)
		{
			Id = source.Id;
			DisplayName = source.DisplayName;
			IconId = source.IconId;
			if(source.ObjectData != null)
			{
				ObjectData = new ObjectVersionExWithProperties(source.ObjectData);
			}
		}

		/// <summary>
		/// The object ID of the object which represents this view, if any.
		/// </summary>
		[NativeMember(Ignore = true)]
		public ObjID ObjID
		{
			get
			{
				// Without object data there is no backing object, so null is returned.
				if(null == ObjectData)
					return null;
				return ObjectData.ObjectLevelInfo.ObjID;
			}
		}

		/// <summary>
		/// The external repository object ID. This is the same as the <see cref="Id"/> property.
		/// </summary>
		[NativeMember(Ignore = true)]
		public ExternalRepositoryID ExternalRepositoryID
		{
			// The same instance as Id, so changes through either are visible in both.
			get
			{
				return Id;
			}
		}
	}

	/// <summary>
	/// Collection of external views.
	/// </summary>
	public class ExternalViewCollection
		: Collection<ExternalView>
	{
	}
}
