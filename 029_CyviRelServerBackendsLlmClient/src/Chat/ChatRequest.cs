using System.Collections.Generic;

namespace CyviRel.ServerBackends.Llm.Client.Chat
{
	///<summary>
	/// Request for chatting with an agent.
	///</summary>	
	public class ChatRequest : OpenAiRequest
	{
		///<summary>
		/// Messages of the chat
		///</summary>
		public IList<ChatMessage> Messages { get; set; }

		///<summary>
		/// Tool definitions available for the request.
		///</summary>
		public IList<ChatToolDefinition> Tools { get; set; }
		/// <summary>
		///  List of available object properties which can be formatted/summarized.
		/// </summary>
		public IEnumerable<PropertyDefinition> Properties { get; set; }
		/// <summary>
		/// The id of the prompt history
		/// </summary>
		public string PromptHistoryId { get; set; }
	}

	/// <summary>
	/// Request context for chat
	/// </summary>
	public class ChatRequestContext
	{
		///<summary>
		/// The chat context mode
		///</summary>
		public ContextMode ContextMode { get; set; }

		///<summary>
		/// The current date and time provided by the client.
		///</summary>
		public System.DateTimeOffset CurrentDateTime { get; set; }

		///<summary>
		/// The current user details, used to pass user name and language.
		///</summary>
		public UserInformation CurrentUserDetails { get; set; }

		///<summary>
		/// The current user's query
		///</summary>
		public string UserQuery { get; set; }

		///<summary>
		/// The active view, where the user uses the client
		///</summary>
		public string ViewName { get; set; }

		///<summary>
		/// A usergiven selection
		///</summary>
		public IList<ObjectInformation> CurrentUserSelection { get; set; }
	}
}
