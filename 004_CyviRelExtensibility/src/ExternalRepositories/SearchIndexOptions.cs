namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Options related to search engine and indexing.
    /// </summary>
    public abstract class SearchIndexOptions : System.MarshalByRefObject
    {
        /// <summary>
        /// Also called "Background maintenance".
        /// Options related to metadata indexing and indexing for M-Files own search engine.
        /// </summary>
        /// <remarks>Search engine options must be <see cref="SearchEngine.DtSearch"/>
        /// for this to take effect.</remarks>
        public abstract MetadataIndexingOptions MetadataIndexingOptions { get; }

        /// <summary>
        /// Also called "Server based filedata indexing".
        /// Options related to filedata indexing for the M-Files own search engine.
        /// </summary>
        /// <remarks>Only applies when using search engine <see cref="SearchEngine.DtSearch"/>.</remarks>
        public abstract FiledataIndexingOptions FiledataIndexingOptions { get; }

        /// <summary>
        /// Combined indexing options related to indexing content and metadata for external search engine such as IDOL lightweight.
        /// </summary>
        /// <remarks>
        /// Search engine options must be a supported value, such as <see cref="SearchEngine.IdolLightweight"/>.
        /// </remarks>
        public virtual CombinedIndexingOptions CombinedIndexingOptions { get; } = new DefaultCombinedIndexingOptions();
        
        /// <summary>
        /// If true, the server keeps track of dependencies against the actual time of a change in the external repository.
        /// If false, the server may only know that an object was modified at 12 AM, even the object may be modified later (for example 12:04 AM) in the external repository.
        /// Dependency means that if an external object links to another (external object), parent metadata is changed as well when the child is changed; for example, NTFS folder vs. NTFS files
        /// for "direct links to files" in SharePoint where you can download the files.
        /// </summary>
        /// <remarks>
        /// <para>When this flag is true, the connector must provide correct change timestamps (<see cref="IModifiedInfoReporting.GetModificationTimestampForObject(string, System.Threading.CancellationToken)"/>) for all changes even if it can be updated incrementally.</para> If appropriate, you may want to provide true for incremental change listener(s) and <see cref="IMetadataIndexStateReporting.GetMetadataIndexStateAsync(string, System.Int64, System.Threading.CancellationToken)"/> while having false in this option.
        /// </remarks>
        public abstract bool ReactToChangesInObjects { get; }

        /// <summary>
        /// Whether to handle user version restrictions, e.g. consider "Checked into any state user" differently to "Checked into another user".
        /// </summary>
        public abstract bool EnforceVersionVisibilityToUserInSearches { get; }

        /// <summary>
        /// How many consecutive errors to allow during metadata or file data indexing for a single batch before stopping.
        /// </summary>
        public abstract int ErrorLimitInOneBatch { get; }

        /// <summary>
        /// When external systems have their own ACL rights and M-Files External Repositories want to index access control lists.
        /// </summary>
        public abstract bool IndexAccessControlLists { get; }

        /// <summary>
        /// This level will be used to determine what errors are considered in indexing metadata and filedata.
        /// </summary>
        /// <remarks>Ignored by the connector. This is not related to internal index error handling.</remarks>
        public virtual ErrorReportingLevel ErrorReportingLevel => ErrorReportingLevel.Error;

		/// <summary>
		/// The number of objects to include in one internal index job after the metadata stage.
		/// </summary>
		/// <remarks>
		/// If zero, the connectors default will be used. If a size is defined, it must be at least 100.
		/// </remarks>
		public virtual uint IndexJobBatchSize => 0;

        /// <summary>
        /// Search engine options.
        /// </summary>
        /// <remarks>
        /// Indicates which engine to use.
        ///
        /// If either an unsupported value or zero is given, <see cref="SearchEngine.DtSearch"/> is assumed.
        ///
        /// If none of optional options for an engine is settable, an exception in thrown.
        /// 
        /// If indexing options for the selected engine is not given, options are generated.
        /// </remarks>
        public virtual SearchEngineOptions SearchEngineOptions { get; } = new DefaultSearchEngineOptions();

		/// <summary>
		/// Determines whether any of enabled index is going to be used.
		/// </summary>
		public bool HasEnabledIndex()
		{
			// True if any of the three indexing modes is active. Which ones can be active depends
			// on the selected engine.
			return this.IsMetadataIndexingEnabled() || this.IsFileDataIndexingEnabled() || this.IsCombinedIndexingEnabled();
		}

		/// <summary>
		/// Whether we are using M-Files own search engine and indexing is enabled for metadata.
		/// </summary>
		public bool IsMetadataIndexingEnabled()
		{
			// Metadata indexing only counts under DtSearch. This throws if SearchEngineOptions or
			// MetadataIndexingOptions is null.
			return SearchEngine.DtSearch == this.SearchEngineOptions.Engine && this.MetadataIndexingOptions.Enabled;
		}

		/// <summary>
		/// Whether we are using M-Files's own search engine and indexing is enabled for file data.
		/// </summary>
		public bool IsFileDataIndexingEnabled()
		{
			// Throws when SearchEngineOptions or FiledataIndexingOptions is null. The serializable
			// copy passes nulls through as they are, so either can be null.
			return SearchEngine.DtSearch == this.SearchEngineOptions.Engine && this.FiledataIndexingOptions.Enabled;
		}

		/// <summary>
		/// Whether we are using an external search engine such as IdolLightweight and indexing is enabled.
		/// </summary>
		public bool IsCombinedIndexingEnabled()
		{
            // Any engine other than DtSearch counts as external here, including values the engine
            // documentation says fall back to DtSearch. That makes this method and the two above
            // mutually exclusive.
            return SearchEngine.DtSearch != this.SearchEngineOptions.Engine && this.CombinedIndexingOptions.Enabled;
        }
	}
}
