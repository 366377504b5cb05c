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

		/// <summary>
		/// The names of the commands above.
		/// </summary>
		public static class Commands
		{
			public const string Play = "Play";
			public const string Pause = "Pause";
			public const string Restart = "Restart";
			public const string Start = "Start";
			public const string Evaluate = "Evaluate";
			public const string StopEvaluation = "StopEvaluation";
			public const string StopScenario = "StopScenario";
			public const string Refresh = "Refresh";
			public const string ResetState = "ResetState";
			public const string AnalyzeObject = "AnalyzeObject";
			public const string ResumeVaultSearch = "ResumeVaultSearch";
			public const string ResetMetrics = "ResetMetrics";
			public const string ReRegisterQueues = "ReRegisterQueues";
		}
	}
}
