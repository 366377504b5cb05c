using System.Collections.Generic;

namespace CyviRel.ServerBackends.Llm.Client.Rank
{
	/// <summary>
	/// Rank response
	/// </summary>
	public class RankResponse : OpenAiResponse
	{
		#region Common Attributes

		/// <summary>
		///  Behavior changed to not return string. 
		/// </summary>
		[Newtonsoft.Json.JsonIgnore]
		public override string Completion { get; set; }

		/// <summary>
		///  The ranked list of available object properties.
		/// </summary>
		public IEnumerable<PropertyDefinition> Properties { get; set; }
		
		#endregion

		#region Constructors

		/// <summary>
		/// The default response object
		/// </summary>
		public RankResponse() { }

		/// <summary>
		/// Response object which includes token stats
		/// </summary>
		/// <param name="prompts">List of prompts used</param>
		public RankResponse(IList<PromptMetrics> prompts) : base(prompts) { }

		#endregion
	}
}
