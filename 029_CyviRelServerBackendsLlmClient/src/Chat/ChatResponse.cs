using Newtonsoft.Json;
using System.Collections.Generic;
using CyviRel.ServerBackends.Common.Model;

namespace CyviRel.ServerBackends.Llm.Client.Chat
{
	/// <summary>
	/// Chat response
	/// </summary>
	public class ChatResponse : OpenAiResponse
	{
		#region Common Attributes

		/// <summary>
		/// Chat request
		/// </summary>
		[JsonProperty("response")]
		public override string Completion { get; set; }

		/// <summary>
		/// The explanation of the reply (reasoning)
		/// </summary>
		public string Explanation { get; set; }

		/// <summary>
		/// Ongoing conversation
		/// </summary>
		public IList<ChatMessage> Messages { get; set; }

		/// <summary>
		/// The request context
		/// </summary>
		public ChatResponseContext Context { get; set; }

		///<summary>
		/// The data returned from the chat response.
		///</summary>
		public string Data { get; set; }

		/// <summary>
		/// Normalized version of the user's response, For date time an example would be "2023-09-29T00:00:00". 
		///</summary>
		public object NormalizedData { get; set; }

		/// <summary>
		/// The interpreted data type of the request.
		///</summary>
		public IEnumerable<PropertyDataType> PossibleDataTypes { get; set; }

		/// <summary>
		/// List of properties which the agent suggest the user search for.
		/// </summary>
		public IEnumerable<PropertyDefinition> SuggestedProperties { get; set; }

		/// <summary>
		/// The diagnostics of the operation. Currently contains the original and rephrased queries. Can be removed at any time.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public ChatDiagnostics Diagnostics { get; set; }

		/// <summary>
		/// Optional suggested follow up questions based upon the user's chat.
		/// </summary>
		public IEnumerable<string> FollowUp { get; set; } = new List<string>();
		#endregion

		#region Constructors

		/// <summary>
		/// The default response object
		/// </summary>
		public ChatResponse() { }

		/// <summary>
		/// Response object which includes token stats
		/// </summary>
		/// <param name="prompts">List of prompts used</param>
		public ChatResponse(IList<PromptMetrics> prompts) : base(prompts) { }

		#endregion
	}

	/// <summary>
	/// Chat response context
	/// </summary>
	public class ChatResponseContext
	{
		/// <summary>
		/// The chat input query category.
		/// </summary>
		public ChatInputCategory QueryCategory { get; set; }

		///<summary>
		/// Entities extracted from the users query. When changing the value to a different type than (String, String), check if strings inside model are in Tolower format - if needed.
		///</summary>
		public Dictionary<string, string> Entities { get; set; }
	}
}
