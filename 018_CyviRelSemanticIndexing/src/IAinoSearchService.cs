/*
 * Defines searching a named index and reading its settings and embedding status; AinoSearchClient
 * implements it over HTTP.
 */
using CyviRel.SemanticIndexing.Models;
using System.Threading;
using System.Threading.Tasks;

namespace CyviRel.SemanticIndexing
{
    public interface IAinoSearchService
    {
        Task<SearchResponse> SearchAsync(string indexName, SearchRequest searchRequest, CancellationToken cancellationToken);
        Task<SettingsResponse> GetSettingsAsync(string indexName, CancellationToken cancellationToken);
        Task<EmbeddingStatusResponse> GetEmbeddingStatusAsync(string indexName, CancellationToken cancellationToken);
    }
}
