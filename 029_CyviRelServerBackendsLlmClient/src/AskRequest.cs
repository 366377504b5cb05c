/*
 * Request carrying a question and the property descriptions that the answer may fill.
 */
using System.Collections.Generic;

namespace CyviRel.ServerBackends.Llm.Client
{
    public class AskRequest : OpenAiRequest
    {
        public string Question { get; set; }
        public IEnumerable<PropertyDescription> Properties { get; set; }
    }
}
