using Newtonsoft.Json;
using System.Collections.Generic;
using CyviRel.ServerBackends.Common.Model;

namespace CyviRel.ServerBackends.Llm.Client.Ask
{
	/// <summary>
	/// Ask response
	/// </summary>
	public class AskResponse : OpenAiResponse
	{
		#region Common Attributes

		/// <summary>
		/// Answer
		/// </summary>
		[JsonProperty("answer")]
		public override string Completion { get; set; }

		/// <summary>
		/// Reason for querying the prompt
		/// </summary>
		public string Reason { get; set; }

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
		/// List of sources used for the answer.
		/// </summary>
		public IList<string> Sources { get; set; }

		/// <summary>
		/// List of properties which the agent suggests the user search for.
		/// </summary>
		public IEnumerable<PropertyDefinition> SuggestedProperties { get; set; }

		/// <summary>
		/// Optional suggested follow up questions based upon the user's question.
		/// </summary>
		public IEnumerable<string> FollowUp { get; set; }
		#endregion

		#region Constructors

		/// <summary>
		/// The default response object
		/// </summary>
		public AskResponse() { }

		/// <summary>
		/// Response object which includes token stats
		/// </summary>
		/// <param name="prompts">List of prompts used</param>
		public AskResponse(IList<PromptMetrics> prompts) : base(prompts) { }

		/// <summary>
		/// Response object which includes token stats
		/// </summary>
		/// <param name="prompts">List of prompts used</param>
		/// <param name="usage">List of prompt usage information</param>
		public AskResponse(IList<PromptMetrics> prompts, IList<PromptUsage> usage) : base(prompts, usage) { }

		#endregion
	}
}
