namespace CyviRel.Common.Types
{
	/// <summary>
	/// A combination of objects and views/folders as an search result.
	/// </summary>
	public class FolderContents
	{
#pragma warning disable CA1056
		/// <summary>
		/// Views or folders in the path.
		/// </summary>
		public ExternalViewCollection ExternalViewFolders { get; } = new ExternalViewCollection();

		/// <summary>
		/// Objects in the path.
		/// </summary>
		public SearchResultsItemCollection Objects { get; } = new SearchResultsItemCollection();
#pragma warning restore CA1056
	}
}
