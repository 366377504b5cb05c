/*
 * Run states kept in shared state; NotSet is the fallback.
 */
using System;

namespace CyviRel.KnowledgeGraph.Model
{
	[Serializable]
	public enum RunState
	{
		NotSet,
		Running,
		Paused,
		ConnectionInterrupted
	}
}
