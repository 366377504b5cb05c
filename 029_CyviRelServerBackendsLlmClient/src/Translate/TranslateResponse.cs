using Newtonsoft.Json;
using System.Collections.Generic;

namespace CyviRel.ServerBackends.Llm.Client.Translate
{
	/// <summary>
	/// Translate response
	/// </summary>
	public class TranslateResponse : OpenAiResponse
	{
		#region Common Attributes

		/// <summary>
		/// Translated request
		/// </summary>
		[JsonProperty("translation")]
		public override string Completion { get; set; }

		/// <summary>
		///  If there is a matching target language from the predefined values and the following translation succeeds
		/// </summary>
		public bool TranslationSucceeded { get; set; }

		/// <summary>
		///  The matched target language from the applicable language list
		/// </summary>
		public string ParsedTargetLanguage { get; set; } = null;

		/// <summary>
		///  Reason for failing the translation.
		/// </summary>
		public string TranslationFailedReason { get; set; } = null;

		#endregion

		#region Constructors

		/// <summary>
		/// The default response object
		/// </summary>
		public TranslateResponse() { }

		/// <summary>
		/// Response object which includes token stats
		/// </summary>
		/// <param name="prompts">List of prompts used</param>
		public TranslateResponse(IList<PromptMetrics> prompts) : base(prompts) { }

		#endregion
	}
}
