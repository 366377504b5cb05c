/*
 * A plain data holder for a prompt's model, text, completion, token counts, cost, timing and error
 * fields, with no logic or validation.
 */
namespace CyviRel.ServerBackends.Llm.Client
{
    public class PromptMetrics
    {
        public string Model { get; set; }
        public string Prompt { get; set; }
        public string Completion { get; set; }
        public int InvocationCount { get; set; }
        public int PromptTokens { get; set; }        
        /// <summary>
        /// Nullable, unlike PromptTokens, so an absent count stays distinct from zero.
        /// </summary>
        public int? CompletionTokens { get; set; }
        public double Cost { get; set; }
        public long RequestTimeMillis { get; set; } 
        public string ErrorMessage { get; set; }
        public string ErrorCode { get; set; }
    }
}
