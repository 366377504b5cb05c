/*
 * Collects the metrics from a run in a ConcurrentBag that callers can add to concurrently, and
 * empties it by replacing the bag rather than removing items.
 */
using System.Collections.Concurrent;
using CyviRel.BatchProcessor.Models;
using System.Xml.Serialization;

namespace CyviRel.BatchProcessor.Components.State
{
	/// <summary>
	/// Thread-safe collection of the metrics gathered during a scenario/evaluation run.
	/// </summary>
	public class MetricCollection
	{
		[XmlIgnore]
		internal const int ChunkSize = 50000;

		/// <summary>
		/// Static, so it is shared by every instance; AddMetric does not take it.
		/// </summary>
		protected static readonly object lockObject = new object();

		public MetricCollection()
		{
		}

		public ConcurrentBag<Metric> MetricsLocal { get; set; } = new ConcurrentBag<Metric>();


		public void AddMetric(Metric metric)
		{
			this.MetricsLocal.Add(metric);
		}

		public void Clear()
		{
			lock (lockObject)
			{
				this.MetricsLocal = new ConcurrentBag<Metric>();
			}
		}
	}
}
