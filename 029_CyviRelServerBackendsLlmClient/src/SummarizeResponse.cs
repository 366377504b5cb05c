/*
 * Summary reply whose completion is serialized under the JSON key "summary"; prompt metrics pass
 * to the base constructor.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CyviRel.ServerBackends.Llm.Client
{
    public class SummarizeResponse : OpenAiResponse
    {
        [JsonProperty("summary")]
        public override string Completion { get; set; }

        public SummarizeResponse() { }

        public SummarizeResponse(IList<PromptMetrics> prompts) : base(prompts)
        {
        }
    }
}
