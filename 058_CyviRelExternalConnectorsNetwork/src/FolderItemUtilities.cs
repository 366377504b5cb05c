namespace CyviRel.ExternalConnectors.NetworkFolderConnector
{
	/// <summary>
	/// Helpers for folder identities.
	/// </summary>
	internal static class FolderItemUtilities
	{
		/// <summary>
		/// An empty identity and the root folder identity "D:" both name the root of the repository.
		/// </summary>
		public static bool DoesIdentityRepresentRoot( string id )
		{
			return string.IsNullOrEmpty( id ) || id == FolderItem.RootFolderId;
		}
	}
}
