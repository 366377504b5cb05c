namespace CyviRel.ServerBackends.Llm.Client.Ask
{
	/// <summary>
	/// Request class for ask calls
	/// </summary>
	public class AskRequest : OpenAiRequest
	{
		/// <summary>
		/// User question
		/// </summary>
		public string Question { get; set; }
		/// <summary>
		///  List of available object properties which can be formatted/summarized.
		/// </summary>
		public System.Collections.Generic.IEnumerable<PropertyDefinition> Properties { get; set; }

	}
}
