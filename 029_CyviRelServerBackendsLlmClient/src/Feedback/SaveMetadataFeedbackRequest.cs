using CyviRel.ServerBackends.Common.Model;

namespace CyviRel.ServerBackends.Llm.Client.Feedback
{
	/// <summary>
	/// Request model for feedback
	/// </summary>
	public class SaveMetadataFeedbackRequest
	{
		/// <summary>
		/// The id of the prompt history
		/// </summary>
		public string PromptHistoryId { get; set; }
		
		/// <summary>
		/// Status of the metadata feedback
		/// </summary>
		public SaveMetadataStatus Status { get; set; }
		
		/// <summary>
		/// The id of the target (property, view, workflow state)
		/// </summary>
		public int? TargetPropertyId { get; set; }
		
		/// <summary>
		/// The data type of the target property
		/// </summary>
		public PropertyDataType? TargetPropertyDataType { get; set; }
		
		/// <summary>
		/// The saved metadata value
		/// </summary>
		public string MetadataValue { get; set; }

		/// <summary>
		/// Failure reason (empty if successful)
		/// </summary>
		public string FailureReason { get; set; }
	}
}
