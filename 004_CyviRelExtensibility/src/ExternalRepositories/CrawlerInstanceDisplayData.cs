using System;

// ReSharper disable once CheckNamespace
namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Display information for a crawler instance crawling either the full repository or a part of it.
    /// </summary>
    [Serializable]
    [Obsolete("The crawler display data is not supported.")]
    public class CrawlerInstanceDisplayData
    {
        /// <summary>
        /// Unique id of the crawler instance.
        /// </summary>
        public CrawlerInstanceId CrawlerInstanceId { get; protected set; }

        /// <summary>
        /// The crawling algorithm currently being used by the crawler instance.
        /// </summary>
        public CrawlingAlgorithm CurrentCrawlingAlgorithm { get; protected set; }

        /// <summary>
        /// The time the current crawling process started (UTC), if known.
        ///
        /// If the crawler is running, the current crawling process was started at this time
        /// and has not yet finished.
        ///
        /// If the crawler is not running, this was the starting time of the crawling process still in progress
        /// before the crawler has been suspended.
        /// </summary>
        public DateTime? CrawlingStartedUtc { get; set; }

        /// <summary>
        /// The time the latest crawling process has completed (UTC), if known.
        ///
        /// If the crawler is running, this is the time the latest crawling process finished
        /// and the crawler is waiting for the time to start the next one.
        /// Note that this perios is typically very short (several seconds at the most).
        /// You should not rely on the presence of this value while the crawler is running.
        ///
        /// If the crawler is not running, this was the time the latest crawling process finished
        /// before the crawler has been suspended.
        /// </summary>
        public DateTime? CrawlingCompletedUtc { get; set; }

        /// <summary>
        /// Display data for a full crawler, if applicable.
        /// </summary>
        public FullCrawlerDisplayData FullCrawlerDisplayData { get; protected set; }

        /// <summary>
        /// Display data for a delta crawler, if applicable.
        /// </summary>
        public DeltaCrawlerDisplayData DeltaCrawlerDisplayData { get; protected set; }

        /// <summary>
        /// Indicates whether M-Files has calculated the data values for the crawler instance.
        /// </summary>
        public CrawlerInstanceDisplayDataCalculationStatus CalculationStatus { get; protected set; }

        /// <summary>
        /// The time the display information was last calculated, if available.
        /// </summary>
        public DateTime? LastCalculatedUtc { get; protected set; }

        /// <summary>
        /// The time the display information was last updated, if available.
        /// </summary>
        public DateTime? LastUpdatedUtc { get; protected set; }

        /// <summary>
        /// A short status, if available.
        /// </summary>
        public string StatusLine { get; set; }
    }

    /// <summary>
    /// Identifies a specific crawler instance within a connection.
    /// </summary>
    [Serializable]
    public class CrawlerInstanceId
    {
        /// <summary>
        /// Connection id that identifies the connection the crawler instance belongs to.
        /// </summary>
        public string ConnectionId { get; set; }

        /// <summary>
        /// Function that the crawler instance implements.
        /// </summary>
        public CrawlerConsumerFunction ConsumerFunction { get; set; }

        /// <summary>
        /// When the connection specifies parallel crawling,
        /// this is the partition number that this crawler instance is responsible for.
        ///
        /// When the connection does not specify parallel crawling, this field has the value 0.
        /// </summary>
        public uint PartitionNumber { get; set; }

        /// <summary>
        /// When the connection specifies parallel crawling,
        /// this is the total number of partitions that the full repository is divided into.
        ///
        /// When the connection does not specify parallel crawling, this field has the value 1.
        /// </summary>
        public uint PartitionCount { get; set; } = 1;

        /// <summary>
        /// A unique custom indexer id within the connection, or an empty string when using M-Files content indexing.
        ///
        /// When the connection is not a Custom Indexing connection, this field has the value "".
        /// </summary>
        public string CustomIndexerId { get; set; } = "";

        /// <summary>
        /// Creates a hashcode value for this instance.
        /// </summary>
        /// <returns>A hash code for this instance.</returns>
        public override int GetHashCode()
        {
            // The fields are summed, so the order does not matter and identical partition number
            // and count swap to the same hash. A null ConnectionId or CustomIndexerId throws here.
            return ConnectionId.GetHashCode() +
                ConsumerFunction.GetHashCode() +
                PartitionNumber.GetHashCode() +
                PartitionCount.GetHashCode() +
                CustomIndexerId.GetHashCode();
        }

        /// <summary>
        /// Compares two instances of the ExternalRepositoryCrawlerInstanceId class for value equality.
        /// </summary>
        /// <param name="obj">The other instance to compare to this one.</param>
        /// <returns>Whether the other instance represents the same identity as this one.</returns>
        public override bool Equals(object obj)
        {
            // Any other type, or null, is never equal.
            var other = obj as CrawlerInstanceId;
            if (other == null)
                return false;
            // The == operator is not overloaded, so this is a reference check and a shortcut only.
            if (other == this)
                return true;

            // These are the same five fields used in GetHashCode, which keeps equal identities
            // hashing alike.
            return ConnectionId == other.ConnectionId &&
                ConsumerFunction == other.ConsumerFunction &&
                PartitionNumber == other.PartitionNumber &&
                PartitionCount == other.PartitionCount &&
                CustomIndexerId == other.CustomIndexerId;
        }
    }
}
