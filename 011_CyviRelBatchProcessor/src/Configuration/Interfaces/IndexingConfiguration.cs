using System.Collections.Generic;

namespace CyviRel.BatchProcessor.Configuration.Interfaces
{
    /// <summary>
    /// Base settings that every indexing source provides. Derived classes decide which members are
    /// serialized and editable; this type carries no attributes itself.
    /// </summary>
    public abstract class IndexingConfiguration
    {
        /// <summary>
        /// Specify if indexing is active or not.
        /// </summary>
        public abstract bool Enabled { get; set; }

        /// <summary>
        /// Specify the IDs of External Repositories to index.
        /// </summary>
        public abstract List<string> IndexedRepositoryIds { get; }

        /// <summary>
        /// Specify how the vault was crawled
        /// </summary>
        public abstract CrawlerFilterCriteria CrawlerFilterCriteria { get; set; }

        /// <summary>
        /// Specify how the vault was filtered
        /// </summary>
        public abstract VaultSearchFilterCriteria VaultSearchFilterCriteria { get; set; }

        /// <summary>
        /// Specify how often the document vault should be scanned for changes.
        /// If the property is zero, no regular change checking is performed.
        /// </summary>
        public abstract uint ChangeCheckIntervalInHours { get; set; }

        /// <summary>
        /// Specify how often deleted and removed documents should be cleaned up.
        /// If the property is zero, no regular full reevaluation is performed.
        /// </summary>
        public abstract uint FullReEvaluationIntervalInHours { get; set; }

        /// <summary>
        /// Specify whether to process server generated object versions
        /// </summary>
        public abstract bool SkipObjectVersionsCreatedByServer { get; set; }

        /// <summary>
        /// Specify the number of objects included in one crawl
        /// </summary>
        public abstract uint SegmentSize { get; set; }
    }
}
