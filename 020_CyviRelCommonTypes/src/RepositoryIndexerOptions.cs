/*
 * Holds indexer settings: a configuration name, an ACL indexing switch, a batch size, and nested
 * index, partitioning, search-engine and object-type settings. The nested objects start as new
 * instances. The file also defines a list type for these options.
 */
using CyviRel.Common.Types.Attributes;
using System.Collections.ObjectModel;

namespace CyviRel.Common.Types {
    [NativeType("CMF_RepositoryIndexerOptions")]
    public class RepositoryIndexerOptions
    {
        [NativeMember(Name = "ConfigurationNameCBN")]
        public string ConfigurationNameCbn { get; set; }

        [NativeMember(Name = "IndexACLs")]
        public bool IndexAccessControlLists { get; set; }

        /// <summary>
        /// Unsigned, so negative sizes cannot be stored; it stays 0 until assigned.
        /// </summary>
        [NativeMember(Name = "IndexJobBatchSize")]
        public uint IndexJobBatchSize { get; set; }

        /// <summary>
        /// Unlike the neighbouring members, these two carry no NativeMember attribute.
        /// </summary>
        public IndexInfo IndexInfo { get; set; } = new IndexInfo();
        public IndexerPartitioningRule PartitioningRule { get; set; } = new IndexerPartitioningRule();

        [NativeMember(Name = "SearchEngineOptions")]
        public SearchEngineOptions SearchEngineOptions { get; set; } = new SearchEngineOptions();

        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        [NativeMember(Name = "RelevantObjectTypes")]
        public IntegerCollection RelevantObjectTypes { get; set; } = new IntegerCollection();
    }

    public class RepositoryIndexerOptionsCollection : Collection<RepositoryIndexerOptions> { }
}
