namespace CyviRel.ServerBackends.Llm.Client.Chat
{
	/// <summary>
	/// Information containing all aspects of sending the chat to Azure. Prompts, Messages, results from M-Files search, w.e. Allow us to visualize and update the agent.
	/// </summary>
	public class ChatDiagnostics
	{
		/// <summary>
		/// The users original query to the agent
		/// </summary>
		public string OriginalQuery { get; set; }
		/// <summary>
		/// The more comprehensive query that the agent searches for in M-Files document or rsulted from clarification.
		/// </summary>
		public string RephrasedQuery { get; set; }
		/// <summary>
		/// Flag indicating whether RAG was enabled for this request (secrarch the M-Files tenants documents)
		/// </summary>
		public bool IsRagEnabled { get; set; }
		/// <summary>
		/// The category for query type
		/// </summary>
		public ChatInputCategory Category { get; set; }
		/// <summary>
		/// The reasoning behind the query category
		/// </summary>
		public string CategoryReasoning { get; set; }
	}
}
