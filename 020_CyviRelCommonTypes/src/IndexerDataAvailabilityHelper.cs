using System.Linq;

namespace CyviRel.Common.Types
{
	/// <summary>
	/// Helper methods for <see cref="IndexerDataAvailability"/>.
	/// </summary>
	public static class IndexerDataAvailabilityHelper
	{
		/// <summary>
		/// Resolves the availability of data from individual indexed folders. 
		/// If any of the folders declares that the extraction was aborted, the result is <see cref="IndexerDataAvailability.Aborted"/>.
		/// Otherwise, if any of the folders declares that some data are available, the result is <see cref="IndexerDataAvailability.Available"/>.
		/// Otherwise, should any of the folders declare that the extraction exhausted all possibilities, the result is <see cref="IndexerDataAvailability.Exhausted"/>.
		/// If no of the above applies (none of the folders is marked with one of the above), the result is <see cref="IndexerDataAvailability.Unknown"/>.
		/// </summary>
		/// <param name="values">Availabilities to examine.</param>
		/// <returns>The aggregated availability.</returns>
		public static IndexerDataAvailability ResolveAvailability(params IndexerDataAvailability[] values)
		{
			// Order of the checks sets precedence: Aborted beats Available, which beats Exhausted.
			// For example, Available plus Aborted gives Aborted.
			if (values.Any(v => v == IndexerDataAvailability.Aborted))
				return IndexerDataAvailability.Aborted;
			// Reached only when no value is Aborted, so one Available folder outweighs any number
			// of Exhausted ones.
			if (values.Any(v => v == IndexerDataAvailability.Available))
				return IndexerDataAvailability.Available;
			if (values.Any(v => v == IndexerDataAvailability.Exhausted))
				return IndexerDataAvailability.Exhausted;
			// Also the result for an empty argument list, since Any on an empty array is false; a
			// null array throws instead.
			return IndexerDataAvailability.Unknown;
		}
	}
}
