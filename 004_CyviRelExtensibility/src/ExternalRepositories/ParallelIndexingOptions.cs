namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Parallel indexing configuration.
    /// </summary>
    /// <remarks>
    /// Parallel indexing enables running multiple indexers in parallel. As the number of indexers
    /// increases, indexing can become faster to certain extent. Having too many indexers reduces
    /// performance to due additional system resources being consumed and more lock waiting.
    /// </remarks>
    public abstract class ParallelIndexingOptions : System.MarshalByRefObject
    {
        /// <summary>
        /// Number of parallel indexers.
        /// </summary>
        /// <remarks>
        /// Suggested value between 2 and 4.
        /// </remarks>
        public abstract uint ParallelIndexers { get; }

		/// <summary>
		/// If enabled, use an object comparison instead of full metadata comparison in hash changes indexing phase and post crawl. Version or file changes will still be discovered.
		/// </summary>
		public virtual bool MinimizeObjectDiscoveryWork => false;
	}
}
