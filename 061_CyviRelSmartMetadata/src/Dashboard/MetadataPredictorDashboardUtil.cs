/*
 * Turns a model's status into the short label shown on the dashboard. The DashboardModelStatus
 * overload checks local states first and otherwise falls back to the ModelStatus overload. That
 * overload switches on the status type and, for Success, grades the F1 score.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.Serialization.Json;
using System.Security.Policy;
using System.Web;
using System.Web.UI;
using CyviRel.Extensibility.Framework;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using SolviVio.Configuration.Domain.Dashboards;
using Newtonsoft.Json.Linq;
using static CyviRel.SmartMetadata.Dashboard.MetadataPredictorDashboardGenerator;
using CyviRel.SmartMetadata.Dashboard.Panel;
using CyviRel.ServerBackends.MetadataPredictor.Client;
using CyviRel.ServerBackends.MetadataPredictor.Client.Model;
using CyviRel.Extensibility.Framework.Utilities;
using CyviRel.SmartMetadata.Dashboard.Model;

namespace CyviRel.SmartMetadata.Dashboard
{
	internal static class MetadataPredictorDashboardUtil
	{
		internal static string GetStatusText(DashboardModelStatus status)
		{
			// Configured and AwaitingReindexing take precedence over whatever training status the
			// model carries.
			if (status.LocalStatus == LocalStatusType.Configured)
			{
				return "Configured";
			}
			else if (status.LocalStatus == LocalStatusType.AwaitingReindexing)
			{
				return "Updating Knowledge Graph";
			}
			
			return GetStatusText((ModelStatus)status);
		}

		internal static string GetStatusText(ModelStatus status)
		{
			switch (status.Status)
			{
				case StatusType.Error:
					return "An error occurred while training";
				case StatusType.Invalid:
					return "Below the performance threshold.";
				case StatusType.NotEnoughSamples:
					return "Too few samples for training.";
				case StatusType.Success:
					// The thresholds are inclusive lower bounds checked from the top: 0.9 gives
					// "Very high accuracy", 0.8 "High accuracy", 0.6 "Moderate accuracy" and 0.3
					// "Low accuracy".
					if (status.F1Score >= 0.9)
						return "Very high accuracy";
					else if (status.F1Score >= 0.75)
						return "High accuracy";
					else if (status.F1Score >= 0.5)
						return "Moderate accuracy";
					else
						return "Low accuracy";
				// Rule models are labeled high accuracy without checking F1Score.
				case StatusType.Rule:
					return "High accuracy";
				case StatusType.Queued:
					return "Queued";
				case StatusType.Training:
					return "In progress";
				default:
					// Status values not listed above produce an empty label.
					return "";
			}
		}
	}
}
