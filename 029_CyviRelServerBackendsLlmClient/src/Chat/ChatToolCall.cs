namespace CyviRel.ServerBackends.Llm.Client.Chat
{
	/// <summary>
	/// Tool call requested in a chat message.
	/// </summary>
	public class ChatToolCall
	{
		///<summary>
		/// The id of the tool call.
		///</summary>
		public string Id { get; set; }

		///<summary>
		/// The function name of the called tool.
		///</summary>
		public string Name { get; set; }

		///<summary>
		/// Arguments for the function as JSON.
		///</summary>
		public string ArgumentsJson { get; set; }
	}
}
