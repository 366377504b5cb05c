using CyviRel.AIVaultAppFramework.Logging;

namespace CyviRel.BatchProcessor.Configuration.Interfaces
{
	/// <summary>
	/// Batch configuration options for an instance
	/// </summary>
	public interface IBatchConfiguration
	{
		/// <summary>
		/// Members are settable so that the configuration editor and loaders can fill them in.
		/// </summary>
		bool Enabled { get; set; }
		ExecutionModeType ExecutionMode { get; set; }
		/// <summary>
		/// Applies between job restarts when ExecutionMode is RunIndefinitely.
		/// </summary>
		int MonitoringInterval { get; set; }
		ITargetConfiguration TargetConfiguration { get; }
		bool TrackFileSize { get; set; }
		/// <summary>
		/// BatchSize and AnalyzeBatchSize are separate limits, one for retrieving objects and one
		/// for analysis tasks.
		/// </summary>
		uint BatchSize { get; set; }
		uint DashboardMessageQueueLength { get; set; }
		bool DashboardLogsAreFromThisAppOnly { get; set; }
		bool AllowIncompleteMetadata { get; set; }
		bool OverwriteValues { get; set; }
		BatchScenarioType BatchScenarioType { get; }
		CustomConfiguration CustomConfiguration { get; set; }
		/// <summary>
		/// Upper limit on the number of background tasks run at once for this instance.
		/// </summary>
		uint BackgroundTaskConcurrency { get; set; }
		bool ShowMetricLogs { get; set; }

		/// <summary>
		/// Gets or sets the analyze batch size
		/// </summary>
		/// <value>
		/// The analyze batch size.
		/// </value>
		uint AnalyzeBatchSize { get; set; }

		/// <summary>
		/// The log configuration for all of the instances. This is used for log rolling
		/// support and per instance log files
		/// </summary>
		MultiInstanceNLogConfiguration InstanceLogConfig { get; }
	}

}
