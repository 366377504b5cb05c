/*
 * Reports the save status for a prompt history entry, with the target property, its data type, the
 * value and a failure reason.
 */
using CyviRel.ServerBackends.Common.Model;

namespace CyviRel.ServerBackends.Llm.Client
{
    public enum SaveMetadataStatus
    {
        NotSaved,
        Saved,
        Failed
    }

    public class SaveMetadataFeedbackRequest
    {
        public string PromptHistoryId { get; set; }
        public SaveMetadataStatus Status { get; set; }

        /// <summary>
        /// The id and data type are nullable, so either can stay unset.
        /// </summary>
        public int? TargetPropertyId { get; set; }
        public PropertyDataType? TargetPropertyDataType { get; set; }
        public string MetadataValue { get; set; }
        public string FailureReason { get; set; }
    }
}
