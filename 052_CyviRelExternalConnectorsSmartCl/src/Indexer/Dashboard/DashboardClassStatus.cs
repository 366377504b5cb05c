/*
 * Holds one class's label, F-measure and training status. It derives the status from the fMeasure
 * against fixed thresholds, which the dashboard text helper also uses to pick its accuracy
 * wording.
 */
using CyviRel.AIVaultAppFramework;
using CyviRel.ServerBackends.ClassifierClient;

namespace CyviRel.ExternalConnectors.SmartClassifier.Indexer.Dashboard
{
	/// <summary>
	/// Status of a single class in the suggestions
	/// </summary>
	internal class DashboardClassStatus
	{
		public static double VeryHighThreshold { get; } = 0.9;
		public static double HighThreshold { get; } = 0.85;
		public static double ModerateThreshold { get; } = 0.75;
		public static double LowThreshold { get; } = 0.25;
		public string Label { get; set; }
		public ClassStatus Status { get; set; }
		public double FMeasure { get; set; }

		/// <summary>
		/// Only Warning and Failed classes get a details link.
		/// </summary>
		public bool ShouldCreateDetailsLink => Status == ClassStatus.Warning || Status == ClassStatus.Failed;

		/// <summary>
		/// Checks run in order: unfinished training beats junk, and junk beats any score. For
		/// finished non-junk classes, 0.8 gives Success because it is above 0.75, while exactly
		/// 0.75 gives Warning because the comparison is strict.
		/// </summary>
		public DashboardClassStatus(string label, double fMeasure, bool trainingFinished, bool isJunk = false)
		{
			FMeasure = fMeasure;
			Label = label;

			if (!trainingFinished)
				Status = ClassStatus.Training;
			else if(isJunk)
				Status = ClassStatus.Failed;
			else if (fMeasure > ModerateThreshold)
				Status = ClassStatus.Success;
			else
				Status = ClassStatus.Warning;
		}

		/// <summary>
		/// Internal usage only
		/// </summary>
		public DashboardClassStatus(string label, double fMeasure, ClassStatus status)
		{
			Label = label;
			FMeasure = fMeasure;
			Status = status;
		}

		public enum ClassStatus
		{
			Success,
			Failed,
			Error,
			Training,
			Excluded,
			Warning
		}
	}
}
