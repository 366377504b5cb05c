/*
 * Forms the JSON body posted by SearchAsync; with the defaults this is a hybrid search with an
 * empty Query, which SearchAsync rejects.
 */
using System.Collections.Generic;

namespace CyviRel.SemanticIndexing.Models
{
    public class SearchRequest
    {
        public enum SearchMode
        {
            // Vector + Fulltext
            Hybrid,
            Vector,
            FullText,
        }

        public SearchMode Mode { get; set; } = SearchMode.Hybrid;
        /// <summary>
        /// Only internal code can replace the list, but callers can still add fields to it.
        /// </summary>
        public IList<string> SearchFields { get; internal set; } = new List<string>();
        public string Filter { get; set; }
        /// <summary>
        /// Size and Skip stay null unless set, and are serialized as null.
        /// </summary>
        public int? Size { get; set; }
        public int? Skip { get; set; }
        public string Query { get; set; } = string.Empty;
        public string MetadataBoostExpression { get; set; } = string.Empty;
    }
}
