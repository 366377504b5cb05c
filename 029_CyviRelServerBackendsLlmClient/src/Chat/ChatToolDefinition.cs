namespace CyviRel.ServerBackends.Llm.Client.Chat
{
	/// <summary>
	/// Tool definition for chat requests.
	/// </summary>
	public class ChatToolDefinition
	{
		///<summary>
		/// The function name for the tool.
		///</summary>
		public string Name { get; set; }

		///<summary>
		/// Description of the function.
		///</summary>
		public string Description { get; set; }

		///<summary>
		/// Parameters for the function as JSON.
		///</summary>
		public string ParametersJson { get; set; }
	}
}
