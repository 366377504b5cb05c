/*
 * Logging sink with separate log and dashboard verbosity levels.
 */
using CyviRel.SimpleLog;

namespace CyviRel.KnowledgeGraph
{
	public interface IKnowledgeGraphLogger
	{
		/// <summary>
		/// When dashboardVerbosity is left null, the caller passes no separate dashboard level.
		/// </summary>
		void AddMsg(string msg, VerbosityOptions logVerbosity = VerbosityOptions.Info, VerbosityOptions? dashboardVerbosity = null);
	}
}
