using System;
using System.Collections.Generic;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// How severe an error reported during crawling is; values of 100 and above stop the crawl.
	/// </summary>
	[Serializable]
	public enum ErrorLevel
	{
		Information = 0,
		Warning = 50,
		Error = 90,
		FatalError = 100
	}

	/// <summary>
	/// Enumerates the objects of a repository in batches from a stored position.
	/// </summary>
	public interface ICrawler : IDisposable
	{
		bool HasMoreObjects { get; }

		bool CanReturnRemovedObjects { get; }

		bool MoveToPosition(string position);

		string GetCurrentPositionAsString();

		CrawlerResponse GetNextBatch(int preferredBatchSize);
	}

	/// <summary>
	/// A crawler over the whole repository.
	/// </summary>
	public interface IFullCrawler : ICrawler
	{
		void MoveToFirstPosition();
	}

	/// <summary>
	/// A crawler over the changes since a position.
	/// </summary>
	public interface IDeltaCrawler : ICrawler
	{
		void MoveToLatestPosition();
	}

	/// <summary>
	/// One batch returned by a crawler.
	/// </summary>
	[Serializable]
	public class CrawlerResponse
	{
		/// <summary>
		/// How the crawler moved on.
		/// </summary>
		public enum CrawlerIteration
		{
			Iteration = 0,
			ContinuationToken,
			// Other names callers use for the members above.
			Iteration1 = Iteration
		}

		/// <summary>
		/// Whether more data is available after this batch.
		/// </summary>
		public enum DataAvailability
		{
			Available = 0,
			MoreDataAvailable = Available,
			AllDataFound
		}

		public CrawlerIteration Iteration { get; set; }

		public DataAvailability MoreDataAvailable { get; set; } = DataAvailability.AllDataFound;

		public List<ObjectVersionIdentity> NewAndModifiedObjects { get; set; } = new List<ObjectVersionIdentity>();

		public List<ObjectVersionData> NewAndModifiedObjectsData { get; set; } = new List<ObjectVersionData>();

		public List<ObjectIdentity> RemovedObjects { get; set; } = new List<ObjectIdentity>();
	}
}
