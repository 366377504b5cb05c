using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Supplementary options for IDOL.
    /// </summary>
    public abstract class SupplementaryIdolOptions : System.MarshalByRefObject
    {
        /// <summary>
        /// IDOL's ACI port for CFS.
        /// </summary>
        public abstract UInt16 CfsPort { get; }

        /// <summary>
        /// ANSI Encoding settings during indexing.
        /// </summary>
        /// <remarks>If the value is different than UTF-32LE the IDOL server is reconfigured. If the configuration
        /// cannot be updated, this settings is ignored.</remarks>
        public abstract IdolAnsiEncoding ImportOriginalEncodingForAnsi { get; }

        /// <summary>
        /// Overrides the <see cref="ImportOriginalEncodingForAnsi"/> setting.
        /// </summary>
        public abstract string ImportOriginalEncodingForAnsiOverride { get; }

        /// <summary>
        /// Language analyzer is expensive, but more likely to find proper matches
        /// in other language than english.
        /// </summary>
        public abstract bool UseLanguageAnalyzer { get; }

        /// <summary>
        /// Content limits.
        /// </summary>
        /// <remarks>Use null to use the server's default.</remarks>
        public abstract SearchEngineContentLimits ContentLimits { get; }

        /// <summary>
        /// Number of files to be added to a distributed index that when
        /// reached the distributed index files are sent from DIH to DAH.
        /// </summary>
        /// <remarks>Set to 0 to indicate that the default value is to be used.</remarks>
        public abstract uint DistributedIndexPropagationThreshold { get; }

        /// <summary>
        /// List of M-Files object types that are searched from different indexes,
        /// because they are too large to search from a single combined index.
        /// </summary>
        public abstract List<int> ObjectTypesSearchedSeparately { get; }

        /// <summary>
        /// Whether or not to use Content Filtering Service.
        /// </summary>
        /// <remarks>Hidden setting that does not alter much since default M-Files 
        /// deployment is on localhost anyway, may theoretically be useful in a grid configuration.</remarks>
        public virtual bool UseCfs { get; } = true;

        /// <summary>
        /// The number of objects to include in one index water for metadata indexing.
        /// </summary>
        /// <remarks>
        /// If zero, the connectors default will be used. If a size is defined, it must be at least 100.
        /// </remarks>
        public virtual uint MetadataIndexingBatchSize => 0;

        /// <summary>
        /// The number of object versions to include in one index water for filedata indexing.
        /// </summary>
        /// <remarks>
        /// If zero, the connectors default will be used. If a size is defined, it must be at least 100.
        /// </remarks>
        public virtual uint FiledataIndexingBatchSize => 0;
	}
}
