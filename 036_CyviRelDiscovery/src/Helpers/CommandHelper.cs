using System;
using System.Collections.Generic;

namespace CyviRel.Discovery.Helpers
{
	/// <summary>
	/// Helper class to handle additional PageRender commands
	/// </summary>
	public static class CommandHelper
	{
		/// <summary>
		/// Command list that can be triggered by a user. 
		/// </summary>
		/// <remarks>
		/// The list is not read-only so manual commands can be added
		/// </remarks>
		public static Dictionary<string, string> DiscoveryConfiguredCommands { get; } = new Dictionary<string, string>
		{
			{ "Play", null },
			{ "Pause", null },
			{ "Restart", "You are about to restart the content analysis. Select OK to continue."},
			{ "Start", null },
			{ "Evaluate", null },
			{ "StopEvaluation", null },
			{ "StopScenario", null },
			{ "Refresh", null },
			{ "ResetState", "Click OK to reset the state." },
			{ "AnalyzeObject", null },
			{ "ResumeVaultSearch", null },
			{ "ResetMetrics", "Click OK to reset the metrics." },
			{ "ReRegisterQueues", "Click OK to attempt re-registration on task queues." }
		};

		/// <summary>
		/// Get the invokeCommand / ActionCmd to perform the appropriate command and respond with the right Status Element
		/// </summary>
		/// <param name="command"></param>
		/// <returns></returns>
		public static string GetActionCommand( string command ) => "Action" + command + "Cmd";
	}
}
