/*
 * Ranking request pairing context text with candidate properties; it derives from BaseRequest, not
 * OpenAiRequest.
 */
using System.Collections.Generic;

namespace CyviRel.ServerBackends.Llm.Client
{
    public class RankRequest : BaseRequest
    {
        public string Context { get; set; }
        public IEnumerable<PropertyDescription> Properties { get; set; }
    }
}
