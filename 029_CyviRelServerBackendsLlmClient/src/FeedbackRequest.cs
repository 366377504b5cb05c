/*
 * User feedback on one prompt history entry: a boolean verdict plus free text.
 */
namespace CyviRel.ServerBackends.Llm.Client
{
    public class FeedbackRequest
    {
        public string PromptHistoryId { get; set; }
        public bool Feedback { get; set; }
        public string FeedbackText { get; set; }
    }
}
