namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// The default parallel indexing options; single indexer.
	/// </summary>
	[System.Serializable]
	internal sealed class DefaultParallelIndexingOptions : ParallelIndexingOptions
	{
		/// <summary>
		/// A single indexer means no parallel indexing.
		/// </summary>
		public override uint ParallelIndexers => 1;
	}
}
