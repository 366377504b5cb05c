using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace CyviRel.BatchProcessor.Models
{
	/// <summary>
	/// Record to log metric events in the metrics table.
	/// </summary>
	[Serializable]
	[DataContract]
	public class Metric
	{
		/// <summary>
		/// The server name.
		/// </summary>
		[DataMember(Name = "s")]
		public string Server { get; set; }

		/// <summary>
		/// The name of the metric being recorded
		/// </summary>
		[DataMember(Name = "n")]
		public string MetricName { get; set; }

		/// <summary>
		/// For long duration events, time it took to complete in seconds.
		/// </summary>
		[DataMember(Name = "e")]
		public long ElapsedDuration { get; set; }

		[DataMember(Name = "d")]
		public DateTime Timestamp { get; set; }

		// Function to calculate percentile
		public static double CalculatePercentile(List<long> numbers, double percentile)
		{
			// A percentile outside 0 to 100 gives an index out of range and throws.
			if (numbers == null || numbers.Count == 0)
				throw new InvalidOperationException("Cannot calculate percentile of an empty list.");

			// Sorting the list in ascending order
			List<long> sortedNumbers = numbers.OrderBy(n => n).ToList();

			// Calculating the index using the percentile formula
			int totalCount = sortedNumbers.Count;
			// Linear interpolation between closest ranks. Example: values 10, 20, 30, 40 at 90
			// percent give index 0.9 × 3 = 2.7, so 30 + 0.7 × (40 − 30) = 37.
			double index = (percentile / 100.0) * (totalCount - 1);

			// Interpolating between indices if necessary
			int lowerIndex = (int)Math.Floor(index);
			int upperIndex = (int)Math.Ceiling(index);

			// Interpolating between lowerIndex and upperIndex values if necessary
			if (lowerIndex == upperIndex)
				return sortedNumbers[lowerIndex];

			double lowerValue = sortedNumbers[lowerIndex];
			double upperValue = sortedNumbers[upperIndex];
			double interpolationFactor = index - lowerIndex;

			return lowerValue + interpolationFactor * (upperValue - lowerValue);
		}
	}
}
