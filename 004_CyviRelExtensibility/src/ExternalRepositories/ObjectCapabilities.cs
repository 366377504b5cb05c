using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Object capabilities.
	/// </summary>
	[Serializable]
    public class ObjectCapabilities
    {
		/// <summary>
		/// Specifies whether or not the type of the file can be changed after the initial check-in.
		/// If true, user can open a file with an application of their own choosing. The default is true.
		/// </summary>
		public bool CanChangeFileType { get; set; } = true;

		/// <summary>
		/// Specifies whether or not this object has version history. The default is false.
		/// </summary>
		public bool CanHaveHistory { get; set; }

		/// <summary>
		/// Specifies whether or not this object has relationships to other objects. The default is false.
		/// </summary>
		public bool CanHaveRelationships { get; set; }

		/// <summary>
		/// Specifies whether or not the details of old (previous) object versions can be changed.
		/// </summary>
		public bool EditableOldVersionDetails { get; set; }

		/// <summary>
		/// Specifies whether or not this object can be deleted in the external repository. The default is false.
		/// </summary>
		public bool CanBeDeleted { get; set; }
		
		/// <summary>
		/// Specifies whether or not this object can be destroyed in the external repository. The default is false.
		/// </summary>
		public bool CanBeDestroyed { get; set; }
		
		/// <summary>
		/// Specifies whether or not this object can be undeleted in the external repository. The default is false.
		/// </summary>
		public bool CanBeUndeleted { get; set; }

		/// <summary>
		/// Specifies whether or not this object can be renamed. The default is false.
		/// </summary>
		public bool CanBeRenamed { get; set; }

		/// <summary>
		/// Specifies whether or not the properties (metadata) can be edited. The default is false.
		/// </summary>
		public bool EditableMetadata { get; set; }

		/// <summary>
		/// Specifies whether or not the assignments of the object can be edited. The default is false.
		/// </summary>
		public bool EditableAssignments { get; set; }

		/// <summary>
		/// Specifies whether or not the workflows of the object can be edited. The default is false.
		/// </summary>
		public bool EditableWorkflows { get; set; }

        /// <summary>
        /// Specifies whether or not the files of the object can be edited. The default is false.
        /// </summary>
        public bool EditableFiles { get; set; }

        /// <summary>
        /// Specifies whether or not the version comments of the object can be edited. The default is false.
        /// </summary>
        public bool EditableVersionComments { get; set; }

        /// <summary>
        /// Specifies whether or not file conversions to multifile documents are possible. Implemented in M-Files 11.2.2.
        /// </summary>
        public bool SingleFileMultiFileConversion { get; set; }

        /// <summary>
        /// Specifies whether or not the connector can add and remove existing files when the object is checked out.
        /// If true, M-Files will not permit the modification of existing files. The default is false.
        /// </summary>
        public bool AddAndRemoveFiles { get; set; }

		/// <summary>
		/// The default Object Capabilities (no special capabilities).
		/// </summary>
		/// <seealso cref="ObjectCapabilities()"/>
		public static ObjectCapabilities None { get { return new ObjectCapabilities(); } }
	}
}
