namespace CyviRel.ServerBackends.Llm.Client.Translate
{
	/// <summary>
	/// Request class for translate calls
	/// </summary>
	public class TranslateRequest : OpenAiRequest
	{
		/// <summary>
		/// Language of the plaintext context
		/// </summary>
		public string Language { get; set; }
		
		/// <summary>
		/// Is this a translation for a suggestion reason?
		/// </summary>
		public bool IsSuggestionReason { get; set; } = false;

		/// <summary>
		/// Suggestion value.
		/// </summary>
		public string SuggestionValue { get; set; } = null;
	}
}
