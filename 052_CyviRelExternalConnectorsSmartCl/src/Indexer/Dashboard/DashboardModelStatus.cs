/*
 * Extends ModelStatus with a local status for the dashboard, set directly, derived when copying
 * from a ModelStatus, or filled in after deserialization when none was stored.
 */
using CyviRel.AIVaultAppFramework;
using CyviRel.ServerBackends.ClassifierClient;
using System.Runtime.Serialization;

namespace CyviRel.ExternalConnectors.SmartClassifier.Indexer.Dashboard
{
	/// <summary>
	/// Local model status extension
	/// </summary>
	internal class DashboardModelStatus : ModelStatus
	{
		public LocalStatusType LocalStatus { get; set; }

		public DashboardModelStatus() { }

		/// <summary>
		/// Internal usage only
		/// </summary>
		public DashboardModelStatus(LocalStatusType status)
		{
			LocalStatus = status;
		}

		/// <summary>
		/// Internal usage only
		/// </summary>
		public DashboardModelStatus(ModelStatus source)
		{
			// Copies the classes and every result field from the source, then derives LocalStatus
			// from WasDeployed alone.
			foreach (var c in source.Classes)
				Add(c);
			FalseNegatives = source.FalseNegatives;
			FalsePositives = source.FalsePositives;
			FMeasure = source.FMeasure;
			Precision = source.Precision;
			Recall = source.Recall;
			TrainingStarted = source.TrainingStarted;
			TrueNegatives = source.TrueNegatives;
			TruePositives = source.TruePositives;
			WasDeployed = source.WasDeployed;

			// A model that was not deployed becomes Training here even without a TrainingStarted
			// value, whereas the deserialization path below gives Failed in that case.
			LocalStatus = WasDeployed ? LocalStatusType.Successful : LocalStatusType.Training;
		}

		/// <summary>
		/// Internal usage only
		/// </summary>
		[OnDeserialized]
		private void OnDeserialized(StreamingContext context)
		{
			// Unknown is the enum's default 0, so this runs only for data read without a set local
			// status. WasDeployed is checked first, then TrainingStarted, and Failed is the
			// fallback.
			if (LocalStatus == LocalStatusType.Unknown)
			{
				if (WasDeployed)
					LocalStatus = LocalStatusType.Successful;
				else if (TrainingStarted.HasValue)
					LocalStatus = LocalStatusType.Training;
				else
					LocalStatus = LocalStatusType.Failed;
			}
		}
	}
}
