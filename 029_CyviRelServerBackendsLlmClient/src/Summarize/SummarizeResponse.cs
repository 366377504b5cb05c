using Newtonsoft.Json;
using System.Collections.Generic;

namespace CyviRel.ServerBackends.Llm.Client.Summarize
{
	/// <summary>
	///  Summarize response
	/// </summary>
	public class SummarizeResponse : OpenAiResponse
    {
		#region Common Attributes

		/// <summary>
		/// Summary
		/// </summary>
		[JsonProperty("summary")]
        public override string Completion { get; set; }

		/// <summary>
		/// Follow-up suggestions
		/// </summary>
		public IEnumerable<string> FollowUp { get; set; } = new List<string>();
		#endregion

		#region Constructors

		/// <summary>
		/// The default response object
		/// </summary>
		public SummarizeResponse() { }

		/// <summary>
		/// Response object which includes token stats
		/// </summary>
		/// <param name="prompts">List of prompts used</param>
		public SummarizeResponse(IList<PromptMetrics> prompts) : base(prompts) { }

		#endregion
	}
}
