using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Object contents for folders in the external repository.
	/// </summary>
	[Serializable]
	public class FolderContents
    {
		/// <summary>
		/// Constructs folder contents where object versions are given as object version datas.
		/// </summary>
		/// <param name="objects">The object version datas.</param>
		/// <param name="folders">The folder datas.</param>
		public FolderContents(
			System.Collections.Generic.IEnumerable<ObjectVersionData> objects,
			System.Collections.Generic.IEnumerable<FolderData> folders)
			: this()
		{
			// Null arguments give empty collections, so Objects and Folders are never null. The
			// items are copied into new collections that replace the initialized ones.
			this.Objects = objects == null ? new ObjectVersionDataCollection() : new ObjectVersionDataCollection(objects);
			this.Folders = folders == null ? new FolderDataCollection() : new FolderDataCollection(folders);
        }

        /// <summary>
        /// Matching objects as a collection of object version datas.
        /// </summary>
        public ObjectVersionDataCollection Objects { get; } = new ObjectVersionDataCollection();

		/// <summary>
		/// Matching folders as a collection of folder datas.
		/// </summary>
		public FolderDataCollection Folders { get; } = new FolderDataCollection();

		/// <summary>
		/// Constructs an empty object.
		/// </summary>
		public FolderContents()
		{ }
	}
}
