namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// The default combined indexing options; combined indexing is disabled.
	/// </summary>
	[System.Serializable]
	internal sealed class DefaultCombinedIndexingOptions : CombinedIndexingOptions
	{
		/// <summary>
		/// Combined indexing is off by default, so IsCombinedIndexingEnabled is false even when a
		/// non-DtSearch engine is selected.
		/// </summary>
		public override bool Enabled => false;
		public override FolderCrawlerOptions FolderCrawlerOptions => null;
		public override bool NotifyServerAboutChangesDuringIndexing => false;
		public override ParallelIndexingOptions ParallelIndexing => null;
	}
}
