/*
 * Lists the index name and field names returned for an index.
 */
using System.Collections.Generic;

namespace CyviRel.SemanticIndexing.Models
{
    public class SettingsResponse
    {
        public string IndexName { get; set; }
        public IEnumerable<string> Fields { get; set; }
    }
}
