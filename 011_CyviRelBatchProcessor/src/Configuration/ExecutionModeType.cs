using SolviVio.Configuration;
using System;

namespace CyviRel.BatchProcessor.Configuration
{
	/// <summary>
	/// Determines the execution mode type
	/// </summary>
	[Serializable]
	public enum ExecutionModeType
	{
		/// <summary>
		/// Run once the job completes unless a request is made to restart. 
		/// </summary>
		[JsonConfEditor(Label = "Stop after analysis is complete")]
		PauseAfterAnalyzingCurrentBatch,
		
		/// <summary>
		/// Run indefinitely, restart the job as often as defined in the configuration until the background processor is stopped
		/// </summary>
		[JsonConfEditor(Label = "Monitor for new items after analysis is complete")]
		RunIndefinitely
	}
}
