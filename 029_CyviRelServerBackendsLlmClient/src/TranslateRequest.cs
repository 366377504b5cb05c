/*
 * Translation request that adds the target language as a plain string.
 */
namespace CyviRel.ServerBackends.Llm.Client
{
    public class TranslateRequest : OpenAiRequest
    {
        public string Language { get; set; }
    }
}
