/*
 * Extraction reply whose completion is serialized under the JSON key "extractions"; prompt metrics
 * pass to the base constructor.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CyviRel.ServerBackends.Llm.Client
{
    public class ExtractResponse : OpenAiResponse
    {
        [JsonProperty("extractions")]
        public override string Completion { get; set; }

        public ExtractResponse() { }

        public ExtractResponse(IList<PromptMetrics> prompts) : base(prompts)
        {
        }
    }
}
