/*
 * Ranking reply that returns its result as a list of properties.
 */
using CyviRel.ServerBackends.Common.Model;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CyviRel.ServerBackends.Llm.Client
{
    public class RankResponse : OpenAiResponse
    {
        public IEnumerable<PropertyDescription> Properties { get; set; }

        /// <summary>
        /// JsonIgnore keeps the inherited Completion out of the JSON in both directions, so results
        /// travel only in Properties.
        /// </summary>
        [JsonIgnore]
        public override string Completion { get; set; }

        public RankResponse() { }

        public RankResponse(IList<PromptMetrics> prompts) : base(prompts)
        {
        }
    }
}
