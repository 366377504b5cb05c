using System;
using System.Diagnostics.CodeAnalysis;

namespace CyviRel.BatchProcessor.Components.State
{
	/// <summary>
	/// Possible values for the run state
	/// </summary>
	[SuppressMessage("ReSharper", "InconsistentNaming")]
	[Serializable]
	public enum RunStateEnum
	{
		/// <summary>
		/// This indicates that it will be set to running once the job starts
		/// </summary>
		NotSet,

		/// <summary>
		/// The run state was set by the user to be running.
		/// </summary>
		Running,

		/// <summary>
		/// The run state was set by the user to be paused.
		/// </summary>
		Paused,

		/// <summary>
		/// The job was paused due to a processing error, this lets us ignore other processing attempts that are already in process
		/// </summary>
		PausedDueToError,

		/// <summary>
		/// Indicates that the application is running in dry run mode.
		/// </summary>
		DryRun,

		/// <summary>
		/// The run was stopped by the user.
		/// </summary>
		Stopped,

		/// <summary>
		/// An evaluation is being worked on.
		/// </summary>
		Working,

		/// <summary>
		/// The run is starting up.
		/// </summary>
		Initializing,

		/// <summary>
		/// The run was cut off before it completed (for example by a restart).
		/// </summary>
		Interrupted,

		/// <summary>
		/// Processing is switched off on this node.
		/// </summary>
		Off,

		/// <summary>
		/// This node runs the instance's processing (the main node).
		/// </summary>
		NODE_ACTIVE,

		/// <summary>
		/// Another node runs the instance's processing.
		/// </summary>
		NODE_INACTIVE,

		/// <summary>
		/// This node runs the instance's processing when asked to.
		/// </summary>
		NODE_ON_DEMAND
	}


}
