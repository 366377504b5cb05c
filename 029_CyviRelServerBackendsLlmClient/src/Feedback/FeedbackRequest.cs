namespace CyviRel.ServerBackends.Llm.Client.Feedback
{
	/// <summary>
	/// Request model for feedback
	/// </summary>
	public class FeedbackRequest
	{
		/// <summary>
		/// The response id of the answer for which the feedback is given
		/// </summary>
		public string PromptHistoryId { get; set; }

		/// <summary>
		/// The feedback value
		/// </summary>
		public bool Feedback { get; set; }

		/// <summary>
		/// The feedback text
		/// </summary>
		public string FeedbackText { get; set; }
	}
}
