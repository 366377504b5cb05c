/*
 * Reply to an ask request: the raw and normalized answer data, candidate data types, sources and
 * suggested properties, on top of the shared OpenAiResponse fields.
 */
using CyviRel.ServerBackends.Common.Model;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CyviRel.ServerBackends.Llm.Client
{
    public class AskResponse : OpenAiResponse
    {
        public string Data { get; set; }
        public object NormalizedData { get; set; }
        public IEnumerable<PropertyDataType> PossibleDataTypes { get; set; }

        public IList<string> Sources { get; set; }
        public IEnumerable<PropertyDescription> SuggestedProperties { get; set; }

        /// <summary>
        /// Overrides the inherited Completion so that Json.NET reads and writes it under the key
        /// "answer".
        /// </summary>
        [JsonProperty("answer")]
        public override string Completion { get; set; }

        public AskResponse() { }

        /// <summary>
        /// Hands the prompt metrics to the base; the parameterless constructor leaves them unset.
        /// </summary>
        public AskResponse(IList<PromptMetrics> prompts) : base(prompts)
        {
        }
    }
}
