namespace SolviVio.MultiserverMode
{
	using System.Collections.Generic;
	using SolviVio.Common;

	/// <summary>
	/// Structure for processing status that can be used to report to the user interface.
	/// </summary>
    public class ProcessingReport<T>
		: IDeepCloneable
		where T : class, IDeepCloneable
	{
		/// <summary>
		/// A dictionary of active processing jobs.
		/// </summary>
		public Dictionary<string, T> Active { get; set; }

		/// <summary>
		/// A dictionary of failed processing jobs.
		/// </summary>
		public Dictionary<string, T> Failed { get; set; }

		/// <summary>
		/// A dictionary of successfully completed jobs.
		/// </summary>
		public Dictionary<string, T> Completed { get; set; }

		/// <summary>
		/// A dictionary of cancelled jobs.
		/// </summary>
		public Dictionary<string, T> Cancelled { get; set; }

		/// <summary>
		/// Returns the total amount of jobs.
		/// </summary>
		public virtual int TotalCount => 
			this.Active.Count + this.Failed.Count + this.Cancelled.Count + this.Completed.Count;

		/// <summary>
		/// Keeps the original's comparer so that key lookups in the clone match the original.
		/// Throws if original is null.
		/// </summary>
		protected static Dictionary<TKey, TValue> CloneDictionary<TKey, TValue>(Dictionary<TKey, TValue> original) where TValue : IDeepCloneable
		{
			Dictionary<TKey, TValue> dictionary = new Dictionary<TKey, TValue>(original.Count, original.Comparer);
			foreach (KeyValuePair<TKey, TValue> keyValuePair in original)
			{
				// The cast through IDeepCloneable assumes DeepClone returns the same type as the
				// value; any other type causes an InvalidCastException.
				dictionary.Add(keyValuePair.Key, (TValue)((IDeepCloneable)keyValuePair.Value).DeepClone());
			}
			return dictionary;
		}

		/// <summary>
		/// Creates a deep clone of this report.
		/// </summary>
		public virtual object DeepClone()
		{
			// Derived reports override this so that a clone keeps its concrete type.
			return new ProcessingReport<T>(this);
		}

		/// <summary>
		/// Deep clone constructor, allows simple cloning and reconstruction.
		/// </summary>
		/// <param name="report"></param>
		public ProcessingReport(ProcessingReport<T> report)
		{
			// Each of the four dictionaries must be non-null in the source report, or the clone
			// throws.
			this.Active = ProcessingReport<T>.CloneDictionary<string, T>(report.Active);
			this.Cancelled = ProcessingReport<T>.CloneDictionary<string, T>(report.Cancelled);
			this.Completed = ProcessingReport<T>.CloneDictionary<string, T>(report.Completed);
			this.Failed = ProcessingReport<T>.CloneDictionary<string, T>(report.Failed);
		}

		/// <summary>
		/// Constructor, creates a default processing report object.
		/// </summary>
		public ProcessingReport()
		{
			this.Active = new Dictionary<string, T>();
			this.Cancelled = new Dictionary<string, T>();
			this.Completed = new Dictionary<string, T>();
			this.Failed = new Dictionary<string, T>();
		}
	}
}
