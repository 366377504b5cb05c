/*
 * Translation reply: the completion travels as "translation" in JSON, alongside a success flag,
 * the parsed target language and a failure reason.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CyviRel.ServerBackends.Llm.Client
{
    public class TranslateResponse : OpenAiResponse
    {
        [JsonProperty("translation")]
        public override string Completion { get; set; }
        /// <summary>
        /// A bool defaults to false, so a reply that never sets this flag reads as a failure.
        /// </summary>
        public bool TranslationSucceeded { get; set; }

        public string ParsedTargetLanguage { get; set; }
        public string TranslationFailedReason { get; set; }

        public TranslateResponse() { }

        public TranslateResponse(IList<PromptMetrics> prompts) : base(prompts)
        {
        }
    }
}
