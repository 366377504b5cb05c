using System;
using System.ComponentModel;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Representation of an object (<see cref="ObjectVersionIdentity.ObjectId"/>), including a specific version (<see cref="ObjectVersionIdentity.VersionId"/>, <see cref="ObjectVersionIdentity.Sequence"/>).
    /// </summary>
    [Serializable]
    public class ObjectVersionInfo
	{
        /// <summary>
        /// Defines the container type of the object's <see cref="Files"/>. Defaults to MultiFile.
        /// </summary>
        /// <remarks>
        /// A Single File object cannot have more than one file, while a Multi File can have any number of files.
        /// <para>This value may never change; an object is created as a Single File or Multi File object and will
        /// remain that way forever.</para>
        /// </remarks>
        public FileContainerType FileContainerType { get; set; } = FileContainerType.MultiFile;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ObjectVersionInfo()
        {
            // Files and capabilities start out non-null, so IsValid and ContainsOnlyIdentity can
            // read Files.Count without a null check.
            Files = new ObjectFileInfoCollection();
            this.ObjectCapabilities = new ObjectCapabilities();
        }

        /// <summary>
        /// Create instance with the given information.
        /// </summary>
        /// <param name="id">Identity of the object, including a specific version.</param>
        /// <param name="name">Object name.</param>
        /// <param name="folderId">Parent folder ID.</param>
        /// <remarks>Allows to avoid spelling out object properties in external object type discovery.</remarks>
        public ObjectVersionInfo(ObjectVersionIdentity id, string name, FolderIdentity folderId)
            : this()
        {
            Name = name;
            Identity = id;
            // DisplayId starts out as the raw identity id; callers that need a different display
            // value have to set it afterwards.
            DisplayId = id.Id;
            ParentFolderId = folderId;
        }

        /// <summary>
        /// Creates a new instance based on the given object version data.
        /// </summary>
        public ObjectVersionInfo(ObjectVersionInfo objectVersionInfo)
            : this()
        {
            // This copies references, so the new instance shares the same Identity, Files
            // collection and ObjectCapabilities as the source; changing one of those changes both.
            Identity = objectVersionInfo.Identity;
            Name = objectVersionInfo.Name;
            DisplayId = objectVersionInfo.DisplayId;
            CreatedAt = objectVersionInfo.CreatedAt;
            ModifiedAt = objectVersionInfo.ModifiedAt;
            IsDeleted = objectVersionInfo.IsDeleted;
            DeletedAt = objectVersionInfo.DeletedAt;
            Files = objectVersionInfo.Files;
            HasRelationships = objectVersionInfo.HasRelationships;
            FileContainerType = objectVersionInfo.FileContainerType;
            ParentFolderId = objectVersionInfo.ParentFolderId;
            ObjectCapabilities = objectVersionInfo.ObjectCapabilities;
            // CreatedBy, ModifiedBy, DeletedBy, IconId and the checkout members are not copied, so
            // they keep their default values.
            IsFolder = objectVersionInfo.IsFolder;
        }

        /// <summary>
        /// Identity object that includes the <see cref="ObjectVersionIdentity.ObjectId">external object ID</see>, a <see cref="ObjectVersionIdentity.VersionId">version id</see>  and an <see cref="ObjectVersionIdentity.Sequence">internal sequence number</see>.
        /// </summary>
        public ObjectVersionIdentity Identity { get; set; }

        /// <summary>
        /// Name of the object.
        /// </summary>
        /// <remarks>For a single-file object, this defines both the name and the file extension.</remarks>
        public string Name { get; set; }

        /// <summary>
        /// ID that is displayed to users. In the case of MFWS objects this is the same as the file's metadata property MFFileMetadatumIdCyvirelId.
        /// </summary>
        public string DisplayId { get; set; }

        /// <summary>
        /// Type of object. Connectors with own metadata have to use <see cref="ExternalObjectType.TypeDiscriminator">external object type's discriminator</see> but connectors with native metadata are free to use any meaningful value.
        /// </summary>
        public string Type => Identity.Type;

        /// <summary>
        /// When the object was created in the external store.
        /// </summary>
        public DateTime? CreatedAt { get; set; }

        /// <summary>
        /// The user that created the object in the external store. Intentionally not documented, use external object's property name CreatedByUserName instead
        /// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)] // Suppress documentation for now
		public UserSubject CreatedBy { get; set; }

        /// <summary>
        /// When the object was modified in the external store.
        /// </summary>
        public DateTime? ModifiedAt { get; set; }

        /// <summary>
        /// The user that modified the object in the external store. Intentionally not documented, use external object's property name ModifiedByUserName instead
        /// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)] // Suppress documentation for now
		public UserSubject ModifiedBy { get; set; }

        /// <summary>
        /// Whether the object is deleted in the external store.
        /// </summary>
        public bool IsDeleted { get; set; }

        /// <summary>
        /// When the object was deleted in the external store.
        /// </summary>
        public DateTime? DeletedAt { get; set; }

        /// <summary>
        /// The user that deleted the object in the external store. Intentionally not documented, use IsDeleted instead
        /// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)] // Suppress documentation for now
		public UserSubject DeletedBy { get; set; }

        /// <summary>
        /// Object <see cref="ObjectFileInfoCollection">files</see>.
        /// </summary>
        public ObjectFileInfoCollection Files { get; set; }

        /// <summary>
        /// Whether the object has <see cref="ObjectRelationship">object relationships</see>.
        /// </summary>
        public bool HasRelationships { get; set; }

        /// <summary>
        /// Whether the object is a folder.
        /// </summary>
        public bool IsFolder { get; set; }

        /// <summary>
        /// An id that matches an <see cref="ObjectIcons"/> entry.
        /// <para>
        /// If the repository supports icons (<see cref="ConnectorCapabilities.ExternalObjectIcons"/> is true <see cref="ObjectCapabilities"/>),
        /// the IconId may refer to an icon in the object icon cache.
        /// </para>
        /// <para>
        /// The icon id must be unique in the repository: no two objects can have the same icon id at the same time. There can be multiple objects
        /// having their unique icon id pointing to the same data though.
        /// </para>
        /// </summary>
        public string IconId { get; set; }

        /// <summary>
        /// Indicates which container the files are located in.
        /// </summary>
        public FolderIdentity ParentFolderId
        {
            get;
            set;
        } = null;

        /// <summary>
        /// Intentionally not documented for now.
        /// </summary>
        /// <remarks>
        /// Reserved; not implemented.
        /// </remarks>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool IsCheckedOut { get; set; }

        /// <summary>
        /// Intentionally not documented for now.
        /// </summary>
        /// <remarks>
        /// Reserved; not implemented.
        /// </remarks>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public DateTime? CheckedOutAt { get; set; }

        /// <summary>
        /// Intentionally not documented for now.
        /// </summary>
        /// <remarks>
        /// Reserved; not implemented.
        /// </remarks>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public UserSubject CheckedOutBy { get; set; }

        /// <summary>
        /// Intentionally not documented for now.
        /// </summary>
        /// <remarks>
        /// Reserved; not implemented.
        /// </remarks>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string CheckedOutByDisplayName { get; set; }

        /// <summary>
        /// Whether all required fields are present and the identity is valid as well.
        /// </summary>
        public bool IsValid() 
        {
            // An instance carrying only an identity, with no files, name or parent folder,
            // counts as a reference and needs only a valid identity.
            if (ContainsOnlyIdentity())
            {
                return Identity.IsValid();
            }

            // A fully populated instance also needs a non-empty version id, valid files, a name, a
            // type and a parent folder.
            return 
                Identity.IsValid() &&
                Files.IsValid() && 
                Name != null &&
                !string.IsNullOrEmpty(Identity.VersionId) && 
                Type != null &&
                ParentFolderId != null
                ;
        }

		private bool ContainsOnlyIdentity()
        {
            // Without an identity this returns false, and IsValid then goes on to call
            // Identity.IsValid() on a null reference.
            if (Identity == null)
            {
                return false;
            }

            // Type comes from Identity.Type, so it is part of the identity and not checked here.
            if (Files.Count != 0 ||
                Name != null ||
                ParentFolderId != null)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// The object capabilities of this object.
        /// </summary>
        public ObjectCapabilities ObjectCapabilities { get; set; }
    }

}
