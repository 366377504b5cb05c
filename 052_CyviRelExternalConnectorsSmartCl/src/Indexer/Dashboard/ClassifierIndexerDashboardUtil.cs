using static CyviRel.ExternalConnectors.SmartClassifier.Indexer.Dashboard.DashboardClassStatus;

namespace CyviRel.ExternalConnectors.SmartClassifier.Indexer.Dashboard
{
	/// <summary>
	/// Helper class for the dashboard
	/// </summary>
	internal class ClassifierIndexerDashboardUtil
	{
		/// <summary>
		/// Dashboards description text for a given class
		/// </summary>
		/// <param name="status">Status object of the class</param>
		/// <returns>Description text of the class status for the Dashboard</returns>
		internal static string GetStatusText(DashboardClassStatus status)
		{
			switch (status.Status)
			{
				case ClassStatus.Success:
					// Example: 0.88 is not above 0.9 but is above 0.85, giving "High accuracy".
					if (status.FMeasure > VeryHighThreshold)
						return "Very high accuracy";
					else if (status.FMeasure > HighThreshold)
						return "High accuracy";
					else if (status.FMeasure > ModerateThreshold)
						return "Moderate accuracy";
					else if (status.FMeasure > LowThreshold)
						return "Low accuracy";
					else return "Very low accuracy";
				case ClassStatus.Warning:
					if (status.FMeasure > LowThreshold)
						return "Low accuracy";
					else return "Very low accuracy";
				case ClassStatus.Failed:
					return "Below the performance threshold.";
				case ClassStatus.Excluded:
					return "Configured to be excluded.";
				case ClassStatus.Error:
					return "An error occurred while training.";
				case ClassStatus.Training:
					return "In progress";
				// Unlisted statuses show an empty text.
				default:
					return "";

			}
		}
	}
}
