using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Crawler information for full crawls
	/// </summary>
	[System.Serializable]
	[Obsolete("The crawler display data is not supported.")]
	public class FullCrawlerDisplayData
	{
		/// <summary>
		/// Progress of the crawl where 0.5 is 50%.
		/// </summary>
		/// <remarks>
		/// Set this to null if the progress is unknown.
		/// </remarks>
		public Double? Progress { get; set; }

		/// <summary>
		/// Total data size to crawl in bytes.
		/// </summary>
		public UInt64? TotalDataSizeInBytes { get; set; }

		/// <summary>
		/// Data size that has been crawled in bytes.
		/// </summary>
		public UInt64? ProcessedDataSizeInBytes { get; set; }

		/// <summary>
		/// Total object count to crawl.
		/// </summary>
		public UInt64? TotalObjectCount { get; set; }

		/// <summary>
		/// Object count that has been crawled.
		/// </summary>
		public UInt64? ProcessedObjectCount { get; set; }
	}
}
