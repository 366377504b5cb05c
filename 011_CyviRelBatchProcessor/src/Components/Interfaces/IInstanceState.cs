using CyviRel.BatchProcessor.Components.State;
using CyviRel.Extensibility.Applications;
using MFilesAPI;
using System.Collections.Generic;

namespace CyviRel.BatchProcessor.Components.Interfaces
{
	/// <summary>
	/// Information about the state saved for each instance
	/// </summary>
	public interface IInstanceState
    {
        /// <summary>
        /// The vault where the state is saved.
        /// </summary>
        Vault Vault { get; }

        /// <summary>
        /// Storage namespace for this instance's saved state.
        /// </summary>
        string Namespace { get; }

		/// <summary>
		/// The server that is running this instance
		/// </summary>
		string ServerGuid { get; set; }

        /// <summary>
        /// Run state (running, paused, etc.)
        /// </summary>
        RunStateEnum RunState { get; set; }

		/// <summary>
		/// Gets or sets the run state before an app restart, so that it can be applied when the vault reconnects
		/// </summary>
		RunStateEnum RunStateBeforeAppRestart { get; set; }

		/// <summary>
		/// Determined if the current job is completed or not, Once this value is true then the background process stops doing anything for the instance
		/// </summary>
		bool JobComplete { get; set; }

        /// <summary>
        /// The origin of the pause request 
        /// </summary>
        RunStateEnum PauseOrigin { get; set; }

		/// <summary>
		/// Indicates a resume received
		/// </summary>
		bool ResumeJob { get; set; }

        /// <summary>
        /// Indicates if we are paused due to goal or scheduled time.
        /// This also tells us that subsequent pause goal and scheduled pause requests should be ignored.
        /// </summary>
        bool IsInScheduledPause { get; set; }

		/// <summary>
		/// Contains a list of Vault Apps (ApplicationInfo) that have updates available, this list is checked
		/// once per job/run in the background processor
		/// </summary>
		List<ApplicationInfo> OutdatedApplications { get; set; }

		/// <summary>
		/// Indicates if we were able to successfully retrieve the list of apps installed on the Vault
		/// </summary>
		bool SuccessfullyRetrievedInstalledVaultApps { get; set; }

		/// <summary>
		/// Determines whether this instance is the main node in a clustered vault or not,
		/// this is typically used to perform certain actions only on the main node, such
		/// as checking for updates to Vault Apps or updating them.  This status can change
		/// so it should be checked periodically.  I.e. it will be false until we determine
		/// that we have the opportunity to be the main node.
		/// </summary>
		bool IsMainNode { get; set; }

		/// <summary>
		/// Determines if the task runner is running on this particular node, this will be set by each node that is running 
		/// the VaultBackgroundTaskRunner when it executes
		/// </summary>
		bool RunningOnThisNode { get; set; }

		/// <summary>
		/// Total objects queued to be processed at start of current job, if 0 this would indicate all of the objects in the vault
		/// are being retrieved which could be more than the native objects in the vault.  If > 0 this indicates a 'limited' job
		/// based on a search or a Proc run.
		/// </summary>
		int TotalQueuedOperations { get; set; }

		/// <summary>
		/// Total number of tasks remaining to be processed
		/// </summary>
		uint TasksRemaining { get; set; }

		/// <summary>
		/// Current segment of the job being processed
		/// </summary>
		uint CurrentSegment { get; set; }

		/// <summary>
		/// IndexerCount 
		/// </summary>
		int IndexerCount { get; set; }

		/// <summary>
		/// Evaluation state counters and other state information
		/// </summary>
		IScenarioState EvaluationState { get; set; }

		/// <summary>
		/// Scenario state counters
		/// </summary>
		IScenarioState ScenarioState { get; set; }

		/// <summary>
		/// BytesOfFilesAnalyzedSinceRestart is the sum of all the bytes of all the files processed by this instance since last restart.
		/// </summary>
		long BytesOfFilesAnalyzedSinceRestart { get; set; }

		/// <summary>
		/// Metrics after a run, Done first so that they are processor dependent. Each underlying State type has its own set for the latest run
		/// </summary>
		MetricCollection Metrics { get; set; }

		/// <summary>
		/// initiation of collections on a new or reset state
		/// </summary>
		void InitiateCollections();

		/// <summary>
		/// Checks the vault applications to build a list of Vault Apps that are enabled in the Vault
		/// that were configured by this batch processor instance, but need to be updated, since they
		/// have newer versions available in the App Store
		/// </summary>
		/// <param name="applicationContext"></param>
		/// <param name="configuredVaultApps"></param>
		/// <param name="recheck"></param>
		void GenerateOutdatedVaultAppList(IApplicationContext applicationContext, List<System.Guid> configuredVaultApps, bool recheck = false);

        /// <summary>
        /// Resets state
        /// </summary>
        void Reset();
    }
}
