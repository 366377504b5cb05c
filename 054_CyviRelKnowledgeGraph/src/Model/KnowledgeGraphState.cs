/*
 * Serializable in-memory snapshot holding the same run state and counters as
 * KnowledgeGraphSharedState, with matching defaults. It has no KeyVaultStatus or
 * MigrationCompleted, and it spells two failure counters as ObjectIndexed and ObjectDeleted.
 */
using System;

namespace CyviRel.KnowledgeGraph.Model
{
	[Serializable]
	public class KnowledgeGraphState
	{
		public RunState RunState { get; set; } = RunState.NotSet;
		public DateTime LastAnalysisRestartTime { get; set; } = DateTime.MaxValue;
		public long ObjectsAnalyzedSinceRestart { get; set; } = 0;
		public long ObjectsIndexedSinceRestart { get; set; } = 0;
		public long ObjectIndexedFailedSinceRestart { get; set; } = 0;
		public long ObjectsDeletedSinceRestart { get; set; } = 0;
		public long ObjectDeletedFailedSinceRestart { get; set; } = 0;
		/// <summary>
		/// Set once, when the object is constructed.
		/// </summary>
		public DateTime ObjectAnalyzedLastTime { get; set; } = DateTime.Now;
		public ServerConnectionStatus ServerStatus { get; set; } = ServerConnectionStatus.Unknown;
	}
}
