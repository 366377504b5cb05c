/*
 * Server connection states; Unknown is the shared-state fallback.
 */
using System;

namespace CyviRel.KnowledgeGraph.Model
{
	[Serializable]
	public enum ServerConnectionStatus
	{
		Unknown,
		Online,
		Offline,
		OnlineNotAuthenticated,
		NotStarted
	}
}
