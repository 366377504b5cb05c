namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Indexing options for indexing operations.
	/// </summary>
	public abstract class IndexingOptions : System.MarshalByRefObject
	{
		/// <summary>
		/// Whether the indexing is enabled.
		/// </summary>
		public abstract bool Enabled { get; }

		/// <summary>
		/// Folder crawler configuration.
		/// </summary>
		public abstract FolderCrawlerOptions FolderCrawlerOptions { get; }
	}
}
