using System.Runtime.Serialization;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
	/// <summary>
	/// Object data sent for search indexing. The constructor creates every collection and nested
	/// object except RepositoryPath and AllEditorsHistory, which stay null until the server fills
	/// them.
	/// </summary>
	[DataContract]
	[NativeType("CMF_ObjectDataForIX")]
	public class ObjectDataForIX
	{
		public ObjectDataForIX()
		{
			this.PrimaryId = new ObjID();
			this.ObjectData = new ObjectVersionExWithProperties();
			this.VersionCommentHistory = new PropertyValue();
			this.UpdatedFiles = new FileIdCollection();
			this.ObjIdAliases = new ObjIDCollection();
			this.IndexMetadata = new ObjectIndexMetadata();
		}

		/// <summary>
		/// The primary ID of the object.
		/// </summary>
		[NativeMember(GetterName = "AccessPrimaryID", FieldName = "objidPrimary")]
		[DataMember(Name = "primaryId")]
		public ObjID PrimaryId { get; set; }

		/// <summary>
		/// Whether or not the object is destroyed.
		/// </summary>
		[DataMember(Name = "isDestroyed")]
		public bool Destroyed { get; set; }

		/// <summary>
		/// Details about the object version.
		/// </summary>
		[DataMember(Name = "objectData")]
		public ObjectVersionExWithProperties ObjectData { get; set; }

		/// <summary>
		/// The history of the version comment.
		/// </summary>
		[DataMember(Name = "versionCommentHistory")]
		public PropertyValue VersionCommentHistory { get; set; }

		/// <summary>
		/// The files that have been updated.
		/// </summary>
		[NativeMember(GetterName = "AccessUpdatedFiles", FieldName = "arrUpdatedFiles")]
		[DataMember(Name = "updatedFiles")]
		public FileIdCollection UpdatedFiles { get; set; }

		/// <summary>
		/// The object IDs that should be aliases for this object.
		/// </summary>
		[NativeMember(GetterName = "AccessObjIDAliases", FieldName = "arrObjIDAliases")]
		[DataMember(Name = "objectIdAliases")]
		public ObjIDCollection ObjIdAliases { get; set; }

		/// <summary>
		/// Information for external indexing.
		/// </summary>
		[DataMember(Name = "indexMetadata")]
		[NativeMember(FieldName = "oim")]
		public ObjectIndexMetadata IndexMetadata { get; set; }

		/// <summary>
		/// Path of the object in the structure tree.
		/// </summary>
		/// <remarks>This is filled by the server and ignored in IX adding requests from external applications.</remarks>
		[NativeMember(IsPointer = true)]
		public FolderCollection RepositoryPath { get; set; }

		/// <summary>
		/// The history of the checkout user for all editors changes.
		/// </summary>
		/// <remarks>This is filled by the server and ignored in IX adding requests from external applications.</remarks>
		[NativeMember(Name = "AllEditorsHistory", FieldName = "pvAllEditorsHistory")]
		[DataMember(Name = "allEditorsHistory")]
		public PropertyValue AllEditorsHistory { get; set; }
	}
}
