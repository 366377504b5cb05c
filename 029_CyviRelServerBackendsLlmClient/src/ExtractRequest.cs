/*
 * Extraction request naming the properties whose values should be extracted.
 */
using System.Collections.Generic;

namespace CyviRel.ServerBackends.Llm.Client
{
    public class ExtractRequest : OpenAiRequest
    {
        public IEnumerable<PropertyDescription> Properties { get; set; }
    }
}
