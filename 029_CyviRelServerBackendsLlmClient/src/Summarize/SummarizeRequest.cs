namespace CyviRel.ServerBackends.Llm.Client.Summarize
{
	/// <summary>
	/// Request class for summarize calls
	/// </summary>
	public class SummarizeRequest : OpenAiRequest
	{
		/// <summary>
		/// Summary writing style to use
		/// </summary>
		public SummaryWritingStyle SummaryWritingStyle { get; set; }

		/// <summary>
		/// Summary format to generate
		/// </summary>
		public SummaryFormat SummaryFormat { get; set; }

		/// <summary>
		/// Summary length to generate
		/// </summary>
		public SummaryLength SummaryLength { get; set; } = SummaryLength.Medium;
	}
}
