using System;

namespace CyviRel.BatchProcessor.Components.State
{
	/// <summary>
	/// Tracks logical status of a "target" such as vault of view 
	/// </summary>
	public class TargetState
	{
		/// <summary>
		/// Target ID - this should be the stringified objver for vaults
		/// and the stringified ObjectGUID for views - or just BTInternal for empty
		/// </summary>
		public string Id { get; set; }

		/// <summary>
		/// The DateTime at which managed retrieval started
		/// </summary>
		public DateTime ManagedRetrievalStartTime { get; set; }

		/// <summary>
		/// The DateTime at which managed retrieval of objects was completed
		/// </summary>
		public DateTime ManagedRetrievalCompletionTime { get; set; }

		/// <summary>
		/// The DateTime at which unmanaged file retrieval started
		/// </summary>
		public DateTime UnmanagedRetrievalStartTime { get; set; }

		/// <summary>
		/// The DateTime at which unmanged file retrieval is considered complete
		/// </summary>
		public DateTime UnmanagedRetrievalCompletionTime { get; set; }

		/// <summary>
		/// MinValue means "not completed". GetLastSearchTimestampUtc checks this property before
		/// ManagedRetrievalCompletionTime.
		/// </summary>
		public DateTime LastModifiedRetrievalCompletionTime { get; set; }
		public DateTime LastModifiedRetrievalStartTime { get; set; }

		public TargetState(string id)
		{
			this.Id = id;
		}

		private readonly object lockObject = new object();

		/// <summary>
		/// Every timestamp goes back to MinValue, the "not started or not completed" value that the
		/// completion checks compare against.
		/// </summary>
		public void Reset()
		{
			lock (lockObject)
			{
				this.ManagedRetrievalStartTime = DateTime.MinValue;
				this.UnmanagedRetrievalStartTime = DateTime.MinValue;
				this.UnmanagedRetrievalCompletionTime = DateTime.MinValue;
				this.ManagedRetrievalCompletionTime = DateTime.MinValue;
				this.LastModifiedRetrievalCompletionTime = DateTime.MinValue;
				this.LastModifiedRetrievalStartTime = DateTime.MinValue;
			}
		}
	}
}
