using System;
using System.ComponentModel;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Folder in an external repository.
	/// </summary>
	[Serializable]
	public class FolderInExternalRepository
	{
		/// <summary>
		/// External Repository ID.
		/// </summary>
		[Obsolete("Use 'RepositoryConnectionId' instead.")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public ExternalRepositoryIdentity ExternalRepositoryId => this.RepositoryConnectionId;

		/// <summary>
		/// Repository Connection ID.
		/// </summary>
		public ExternalRepositoryIdentity RepositoryConnectionId { get; }

		/// <summary>
		/// Display name of the repository in M-Files.
		/// </summary>
		/// <remarks>
		/// This may not always be known.
		/// </remarks>
		public string RepositoryDisplayName { get; }

		/// <summary>
		/// External ID of the folder in the external repository.
		/// </summary>
		public FolderIdentity FolderId => this.FolderInfo.Identity;

		/// <summary>
		/// Full folder information entry of the folder.
		/// </summary>
		public FolderInfo FolderInfo { get; }

		/// <summary>
		/// C'tor.
		/// </summary>
		public FolderInExternalRepository(String externalRepositoryId, FolderIdentity folderId)
		{
			// The display name is empty, not null, in this overload, and the folder is treated as
			// a root folder with no parent information.
			this.RepositoryConnectionId = new ExternalRepositoryIdentity(externalRepositoryId);
			this.RepositoryDisplayName = "";
			this.FolderInfo = FolderInfo.CreateRootFolder(folderId, null);
		}

		/// <summary>
		/// C'tor.
		/// </summary>
		public FolderInExternalRepository(String externalRepositoryId, String externalRepositoryDisplayName, FolderInfo folderInfo)
		{
			this.RepositoryConnectionId = new ExternalRepositoryIdentity(externalRepositoryId);
			this.RepositoryDisplayName = externalRepositoryDisplayName;
			// The folder info is stored as given; FolderId dereferences it, so a null FolderInfo
			// makes FolderId throw.
			this.FolderInfo = folderInfo;
		}
	}
}
