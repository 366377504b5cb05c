namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Metadata indexing options.
	/// </summary>
	public abstract class MetadataIndexingOptions : IndexingOptions
	{
		/// <summary>
		/// Whether to let the internal index know if changes are detected during indexing.
		/// </summary>
		/// <remarks>This will rerun the indexer should the connector have unprocessed changes.</remarks>
		public abstract bool NotifyServerAboutChangesDuringIndexing { get; }
	}
}
