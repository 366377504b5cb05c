using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Crawler information for delta crawls
	/// </summary>
	[System.Serializable]
	[Obsolete("The crawler display data is not supported.")]
	public class DeltaCrawlerDisplayData
	{
		/// <summary>
		/// Data size remaining to crawl in bytes.
		/// </summary>
		public UInt64? RemainingDataSizeInBytes { get; set; }

		/// <summary>
		/// Object count remaining to crawl.
		/// </summary>
		public UInt64? RemainingObjectCount { get; set; }
	}
}
