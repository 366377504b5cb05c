/*
 * Holds the body deserialized from the query endpoint, with timings, a hit count, an error message
 * and one SearchResult per hit. Missing non-nullable numbers deserialize to 0, and a missing
 * Responses list stays null.
 */
using System.Collections.Generic;

namespace CyviRel.SemanticIndexing.Models
{
    public class SearchResponse
    {
        public class SearchResult
        {
            public string Id { get; set; }
            public string Title { get; set; }
            public string ObjectId { get; set; }
            public string ObjectType { get; set; }
            public double Confidence { get; set; }
            public int Rank { get; set; }
            public string Snippet { get; set; }
            /// <summary>
            /// Newtonsoft reads this enum from either a number or a name string.
            /// </summary>
            public ResultType ResultType { get; set; }
            public string Link { get; set; }
            public long ClassId { get; set; }
            public string ClassName { get; set; }
            public string FileExtension { get; set; }
            public long FileSize { get; set; }
            public string ExternalRepository { get; set; }
            public string ExternalRepositoryObjectId { get;set; }
            public string FileId { get; set; }
            public string Ls { get; set; }
            public double ResultScore { get; set; }
        }

        public long PreProcessTime { get; set; }
        public long PostProcessTime { get; set; }
        public long SearchTime { get; set; }
        public long HitCount { get; set; }
        public List<SearchResult> Responses { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Typed as object, so any JSON here is kept as a generic token.
        /// </summary>
        public object AdditionalProviderData { get; set; }
    }
}
