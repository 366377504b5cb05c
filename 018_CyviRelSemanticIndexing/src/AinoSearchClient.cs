/*
 * Sends search queries and reads settings and embedding status for a named index over HTTP. Each
 * method builds a path from the index name and passes it to the base class's PostAsync or
 * GetAsync, with a callback that reads the response body as a string and deserializes it with
 * Newtonsoft.Json. A null or empty Query is rejected before any request is sent.
 */
using CyviRel.ServerBackends.Client.Http;
using CyviRel.SemanticIndexing.Models;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CyviRel.SemanticIndexing
{
    public class AinoSearchClient : AbstractClient, IAinoSearchService
    {
        public async Task<SearchResponse> SearchAsync(string indexName, SearchRequest searchRequest, CancellationToken cancellationToken)
        {
            if(string.IsNullOrEmpty(searchRequest.Query))
            {
                throw new ArgumentNullException("No search request to process.");
            }

            // The whole SearchRequest is serialized with default Newtonsoft settings, so Mode goes
            // out as a number; Hybrid, for example, becomes 0.
            return await PostAsync(
                $"/{indexName}/documents/query",
                () => new StringContent(JsonConvert.SerializeObject(searchRequest), Encoding.UTF8, "application/json"),
                async (response) => JsonConvert.DeserializeObject<SearchResponse>(await response.Content.ReadAsStringAsync()),
                false,
                cancellationToken);
        }

        /// <summary>
        /// The index name is placed into the path as given, with no escaping.
        /// </summary>
        public async Task<SettingsResponse> GetSettingsAsync(string indexName, CancellationToken cancellationToken)
        {
            return await GetAsync(
                $"/{indexName}/settings",
                async (response) => JsonConvert.DeserializeObject<SettingsResponse>(await response.Content.ReadAsStringAsync()),
                false,
                cancellationToken);
        }

        /// <summary>
        /// Reads the count of waiting items and the oldest timestamp for the index.
        /// </summary>
        public async Task<EmbeddingStatusResponse> GetEmbeddingStatusAsync(string indexName, CancellationToken cancellationToken)
        {
            return await GetAsync(
                $"/{indexName}/status",
                async (response) => JsonConvert.DeserializeObject<EmbeddingStatusResponse>(await response.Content.ReadAsStringAsync()),
                false,
                cancellationToken);
        }

        /// <summary>
        /// The configuration is handed straight to the base class.
        /// </summary>
        public AinoSearchClient(HttpClientConfiguration configuration)
            : base(configuration)
        {
        }
    }
}
