/*
 * Wraps an LLM service and a search service behind one object and logs around each call, adding
 * little other logic. Most LLM operations go straight to the wrapped LLM client, with log lines
 * before and after. Search, embedding-status and settings calls go to the search client, always
 * with the index name fixed at construction. The tool-enabled chat overload repeats a cycle: send
 * the conversation, run the tools named in the last assistant message, then send again with their
 * results. Index settings can be kept in the process-wide memory cache for ten minutes, and
 * disposing the object also disposes both wrapped clients.
 */
using CyviRel.Aino.Chat;
using CyviRel.Aino.Configuration;
using CyviRel.Aino.Model;
using CyviRel.SemanticIndexing;
using CyviRel.SemanticIndexing.Models;
using CyviRel.ServerBackends.Common.Utils;
using CyviRel.ServerBackends.Llm.Client;
using CyviRel.ServerBackends.Llm.Client.Ask;
using CyviRel.ServerBackends.Llm.Client.Chat;
using CyviRel.ServerBackends.Llm.Client.Extract;
using CyviRel.ServerBackends.Llm.Client.Feedback;
using CyviRel.ServerBackends.Llm.Client.Rank;
using CyviRel.ServerBackends.Llm.Client.RateLimit;
using CyviRel.ServerBackends.Llm.Client.Summarize;
using CyviRel.ServerBackends.Llm.Client.Translate;
using SolviVio.Configuration;
using SolviVio.Configuration.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Tasks;

namespace CyviRel.Aino.Client
{
    public class AinoLlmClient : IRemoteClient, ILlmService, IRateUsage, IDisposable
    {
        /// <summary>
        /// The key is a fixed constant in the static default memory cache, so every instance in the
        /// process reads and writes the same settings entry.
        /// </summary>
        public const string IndexerCacheKey = "IndexerSettings";
        /// <summary>
        /// Used as an absolute expiry: settings fetched at time T are served from cache until T
        /// plus 10 minutes, however often they are read.
        /// </summary>
        private const int IndexerCacheExpiryInMinutes = 10;
        private readonly ILogger logger;
        private readonly ILlmService llmClient;
        private readonly IAinoSearchService searchClient;

        /// <summary>
        /// Passed to every search client call (search, embedding status and settings), so one
        /// instance only ever works with this one index.
        /// </summary>
        private readonly string indexName;

        /// <summary>
        /// A reference to the default in-memory cache system.
        /// </summary>
        private static MemoryCache vaultCachedData = MemoryCache.Default;

        /// <summary>
        /// Configuration for Aino
        /// </summary>
        private readonly AinoConfiguration configuration;

        /// <summary>
        /// Set once by Dispose(bool) so that a second Dispose call does nothing.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// The arguments are stored without null checks. Dispose later disposes both clients, so
        /// this object takes ownership of them.
        /// </summary>
        public AinoLlmClient(ILlmService llmClient,
                             IAinoSearchService searchClient,
                             string indexName,
                             AinoConfiguration configuration)
        {
            this.logger = LogManager.GetLogger(typeof(AinoLlmClient));
            this.llmClient = llmClient;
            this.searchClient = searchClient;
            this.indexName = indexName;
            this.configuration = configuration;
        }

        /// <inheritdoc />
        public async Task<AskResponse> AskAsync(AskRequest request, CancellationToken cancellationToken)
        {
            // A null request only logs an error here; the call is still forwarded to the wrapped
            // client.
            LogRequest(request, AinoRequestType.Ask);
            var response = await this.llmClient.AskAsync(request, cancellationToken);
            // LogResponse needs a non-null request, response and ObjVer. If any is missing it logs
            // one error line instead of timings and error codes.
            LogResponse(request, AinoRequestType.Ask, response);
            return response;
        }

        /// <inheritdoc />
        public async Task<ExtractResponse> ExtractAsync(ExtractRequest request, CancellationToken cancellationToken)
        {
            LogRequest(request, AinoRequestType.Extract);
            var response = await this.llmClient.ExtractAsync(request, cancellationToken);
            LogResponse(request, AinoRequestType.Extract, response);
            return response;
        }

        /// <inheritdoc />
        public async Task ProvideFeedbackAsync(FeedbackRequest request, CancellationToken cancellationToken)
        {
            logger.Info($"Sending feedback request.");
            await this.llmClient.ProvideFeedbackAsync(request, cancellationToken);
            logger.Info($"Feedback request sent.");
        }

        /// <inheritdoc />
        public async Task ProvideSaveMetadataFeedbackAsync(SaveMetadataFeedbackRequest request, CancellationToken cancellationToken)
        {
            logger.Info($"Sending save as metadata feedback request.");
            await this.llmClient.ProvideSaveMetadataFeedbackAsync(request, cancellationToken);
            logger.Info($"Save as metadata feedback request sent.");
        }

        /// <inheritdoc />
        public async Task<int> StartValueListIndexOperationAsync(CancellationToken cancellationToken)
        {
            logger.Info($"Starting value list index operation.");
            var operationId = await this.llmClient.StartValueListIndexOperationAsync(cancellationToken);
            logger.Info($"Value list index operation {operationId} started.");
            return operationId;
        }

        /// <inheritdoc />
        public async Task<ValueListIndexResponse> ValueListIndexAsync(ValueListIndexRequest request, CancellationToken cancellationToken)
        {
            logger.Info($"Sending value list index request.");
            var response = await this.llmClient.ValueListIndexAsync(request, cancellationToken);
            logger.Info($"Value list index request sent.");
            return response;
        }

        /// <inheritdoc />
        public async Task<RankResponse> RankAsync(RankRequest request, CancellationToken cancellationToken)
        {
            logger.Info($"Sending rank request.");
            logger.Trace($"Sending rank request for user (Id = {request.UserId}).");
            var response = await this.llmClient.RankAsync(request, cancellationToken);
            logger.Info($"Rank request sent.");
            // The trace line after the call is written only for a non-null request.
            if (request != null)
            {
                logger.Trace($"Rank request sent for user (Id = {request.UserId}).");
            }
            return response;
        }

        /// <inheritdoc />
        public async Task<SummarizeResponse> SummarizeAsync(SummarizeRequest request, CancellationToken cancellationToken)
        {
            LogRequest(request, AinoRequestType.Summarize);
            var response = await this.llmClient.SummarizeAsync(request, cancellationToken);
            LogResponse(request, AinoRequestType.Summarize, response);
            return response;
        }

        /// <inheritdoc />
        public async Task<TranslateResponse> TranslateAsync(TranslateRequest request, CancellationToken cancellationToken)
        {
            LogRequest(request, AinoRequestType.Translate);
            var response = await this.llmClient.TranslateAsync(request, cancellationToken);
            LogResponse(request, AinoRequestType.Translate, response);
            return response;
        }

        /// <inheritdoc />
        public async Task<ChatResponse> ChatAsync(ChatRequest request, CancellationToken cancellationToken)
        {
            // Returning null without calling the service is what the tool-enabled overload relies
            // on: its null-response check then ends the loop.
            if (request is null)
            {
                logger.Error($"Null {AinoRequestType.Chat} request. Unable to log the request.");
                return null;
            }

            logger.Info($"Sending {AinoRequestType.Chat} request.");
            logger.Trace($"Sending {AinoRequestType.Chat} request for user with: Id = {request.UserId}.");
            var response = await this.llmClient.ChatAsync(request, cancellationToken);
            // A null response from the wrapped client is passed back to the caller as null, after
            // an error log.
            if (response is null)
            {
                logger.Error($"Null {AinoRequestType.Chat} response. Unable to log the response.");
                return null;
            }

            logger.Info($"{AinoRequestType.Chat} response received in {response.RequestTimeMillis}ms");
            // A non-None error code is only logged. The response is still returned, so callers
            // must check ErrorCode themselves.
            if (response.ErrorCode != ErrorCode.None)
            {
                logger.Error($"{AinoRequestType.Chat} response has error code {response.ErrorCode}");
                if (!string.IsNullOrEmpty(response.ErrorMessage))
                {
                    logger.Error($"{AinoRequestType.Chat} response has error message {response.ErrorMessage}");
                }
            }

            logger.Trace($"{AinoRequestType.Chat} response has HTTP status code {response.HttpStatusCode}");

            return response;
        }

        /// <inheritdoc />
        public async Task<ChatResponse> ChatAsync(ChatRequest request, IEnumerable<IChatToolImplementation> chatToolImplementations, CancellationToken cancellationToken)
        {
            // First round trip, made through the plain overload so that it gets the same null
            // handling and logging.
            var response = await this.ChatAsync(request, cancellationToken);
            // Captured before any follow-up calls, because each follow-up response replaces the
            // local response variable.
            var diagnostics = response?.Diagnostics;

            List<ChatMessage> toolCallResults = new List<ChatMessage>();

            // A null response or a response without a message list is returned as is, and no tools
            // run.
            if (response?.Messages is null)
                return response;

            if (response.Messages.Count > 0)
            {
                // Only the last assistant message is examined, so tool calls in earlier assistant
                // messages are never run again.
                var assistantMessage = response.Messages.LastOrDefault(x => x.Role == ChatRole.Assistant);
                if (assistantMessage?.ToolCalls?.Count > 0)
                {
                    foreach (var tc in assistantMessage.ToolCalls)
                    {
                        // Tools are matched by definition name. If two implementations share a
                        // name, the first one in the sequence is used.
                        var toolImplementation = chatToolImplementations.FirstOrDefault(x => x.Definition.Name == tc.Name);
                        if (toolImplementation != null)
                        {
                            logger.Info($"Invoking chat tool {tc.Name}.");
                            // The tool gets the raw argument JSON and the response context. Its
                            // result becomes a Tool-role message linked to the call by ToolCallId.
                            var result = await toolImplementation.InvokeAsync(tc.ArgumentsJson, response.Context, cancellationToken);
                            toolCallResults.Add(new ChatMessage()
                            {
                                Role = ChatRole.Tool,
                                Content = result,
                                ToolCallId = tc.Id
                            });
                        }
                        else
                        {
                            // An unknown tool name is skipped with a warning. The other calls in
                            // the same message still run.
                            logger.Warn($"Was asked to invoke tool {tc.Name}, but no such tool exists.");
                        }
                    }
                }
            }

            // For example, if the assistant asks for two tools and only one is implemented, one
            // Tool message is appended after the response messages. The request is rebuilt from
            // the original request's user and version fields, the response's PromptHistoryId and
            // the combined message list.
            if (toolCallResults.Count > 0)
            {
                // The response mentioned a tool to be invoked, and we have implementations for them.
                var chatRequest = new ChatRequest()
                {
                    Private = request.Private,
                    UserId = request.UserId,
                    UserCulture = request.UserCulture,
                    AinoCoreVersion = request.AinoCoreVersion,
                    AinoUiVersion = request.AinoUiVersion,
                    Messages = response.Messages.Concat(toolCallResults).ToList(),
                    Tools = request.Tools,
                    PromptHistoryId = response.PromptHistoryId,
                };
                // The recursive call repeats the whole cycle, so rounds continue until a reply has
                // no tool call that can be run. The request is non-null here, because a null
                // request would have given a null response and an early return.
                response = await this.ChatAsync(chatRequest, chatToolImplementations, cancellationToken);
                // Keep the diagnostics from the first call.
                if (response != null)
                    response.Diagnostics = diagnostics;
            }
            return response;
        }

        /// <summary>
        /// Called periodically in order to check that the service is available.
        /// </summary>
        /// <param name="cancellationToken">Token for cancelling.</param>
        public async Task<Tuple<bool, string>> HealthCheckAsync(CancellationToken cancellationToken)
        {
            logger.Trace($"Sending health check request.");
            // Calls the health check through the wrapped service's IRemoteClient interface and
            // returns its success flag and message unchanged.
            var response = await (this.llmClient as IRemoteClient).HealthCheckAsync(cancellationToken);
            logger.Trace($"Health check response received.");
            return response;
        }

        /// <summary>
        /// Get the count of embeddings waiting to be embedded in the Azure API index.
        /// </summary>
        /// <param name="cancellationToken">Token for cancelling.</param>
        /// <returns>Count of embeddings waiting to be embedded in the API.</returns>
        public async Task<Tuple<long?, DateTimeOffset?>> GetEmbeddingInfoAsync(CancellationToken cancellationToken)
        {
            logger.Trace($"Sending embedding count request.");
            var response = await this.searchClient.GetEmbeddingStatusAsync(this.indexName, cancellationToken);
            // Item1 is the number of items still waiting and Item2 is the oldest waiting
            // timestamp; both may be null.
            var tuple = new Tuple<long?, DateTimeOffset?>(response.WaitingTotal, response.OldestTimestamp);
            logger.Trace($"Embedding count  response received.");
            return tuple;
        }

        public async Task<NetworkTestResults> NetworkCheckAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            logger.Trace($"Sending network check request.");
            // Like the health check, this goes through the wrapped service's IRemoteClient
            // interface.
            var response = await (this.llmClient as IRemoteClient).NetworkCheckAsync(cancellationToken);
            logger.Trace($"Network check response received.");
            return response;
        }

        /// <inheritdoc />
        public async Task<StatsResponse> GetStatsAsync(string userId, CancellationToken cancellationToken)
        {
            logger.Trace($"Sending get stats request for user (Id = {userId}).");
            // Stats are read through the concrete LlmClient type of the wrapped service rather
            // than through an interface.
            var stats = await (this.llmClient as LlmClient).GetStatsAsync(userId, cancellationToken);
            logger.Trace($"Get stats response received for user (Id = {userId}).");
            return stats;
        }

        /// <inheritdoc />
        public async Task SetVaultInfoAsync(int activeCount, CancellationToken cancellationToken)
        {
            // Nothing is sent; the count only appears in the trace log, and the method completes
            // at once.
            logger.Trace($"Skipping set vault info: the service endpoint is a no-op. Active user count = {activeCount}.");
            await Task.CompletedTask;
        }

        /// <inheritdoc />
        public async Task<SearchResponse> SearchAsync(SearchRequest searchRequest, CancellationToken cancellationToken)
        {
            logger.Trace($"Sending search request.");
            var response = await this.searchClient.SearchAsync(this.indexName, searchRequest, cancellationToken);
            logger.Trace($"Search response received.");
            return response;
        }

        /// <inheritdoc />
        public async Task<SettingsResponse> GetSettingsAsync(CancellationToken cancellationToken)
        {
            // When caching is off, every call goes to the search service and nothing is written to
            // the cache.
            if (this.configuration.EnableCache)
            {
                // use cache
                this.logger.Trace($"Checking cache for indexer settings.");
                var cachedSettings = vaultCachedData.Get(IndexerCacheKey);
                // The type check rejects any other object stored under the same key, in which case
                // the settings are fetched again.
                if (cachedSettings != null && cachedSettings is SettingsResponse)
                {
                    this.logger.Trace($"Using cached indexer settings.");
                    return cachedSettings as SettingsResponse;
                }
            }

            try
            {
                logger.Trace($"Sending get settings request.");
                var response = await this.searchClient.GetSettingsAsync(this.indexName, cancellationToken);
                if (this.configuration.EnableCache)
                {
                    this.logger.Trace($"Adding indexer settings to cache.");
                    // Only a successful fetch is cached, and it is stored under the shared key
                    // regardless of index name.
                    vaultCachedData.Set(IndexerCacheKey, response, DateTimeOffset.UtcNow.AddMinutes(IndexerCacheExpiryInMinutes));
                }

                logger.Trace($"Get settings response received.");
                return response;
            }
            catch (Exception ex)
            {
                this.logger.Error(ex);
                // Any failure is logged and turned into an empty SettingsResponse. It is not
                // cached, so the next call tries the service again.
                return new SettingsResponse();
            }
        }

        private void LogResponse(OpenAiRequest request, AinoRequestType type, OpenAiResponse response)
        {
            // An ObjVer is required because every response log line names the object.
            if (request is null || response is null || request.ObjVer is null)
            {
                logger.Error($"Invalid request or response. Unable to log the response.");
                return;
            }

            logger.Info($"{type} response for object {request.ObjVer} received in {response.RequestTimeMillis}ms");
            if (response.ErrorCode != ErrorCode.None)
            {
                logger.Error($"{type} response for object {request.ObjVer} has error code {response.ErrorCode}");
                if (!string.IsNullOrEmpty(response.ErrorMessage))
                {
                    logger.Error($"{type} response for object {request.ObjVer} has error message {response.ErrorMessage}");
                }
            }
            logger.Trace($"{type} response for object {request.ObjVer} has HTTP status code {response.HttpStatusCode}");
        }

        private void LogRequest(OpenAiRequest request, AinoRequestType type)
        {
            if (request is null)
            {
                logger.Error($"Invalid request. Unable to log the request.");
                return;
            }

            // The object version is logged at Info level, while the user id and private flag go
            // only to Trace.
            logger.Info($"Sending {type} request for object {request.ObjVer}.");
            logger.Trace($"Sending {type} request for user with: Id = {request.UserId}.");
            logger.Trace($"Sending {type} request for object with: Private = {request.Private}.");
        }

        /// <summary>
        /// Standard dispose pattern: managed clients are released only when called from Dispose(),
        /// not on the finalizer path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }

            // Each client is disposed only if its runtime type implements IDisposable; otherwise
            // it is left alone.
            if (disposing)
            {
                (this.llmClient as IDisposable)?.Dispose();
                (this.searchClient as IDisposable)?.Dispose();
            }

            // The flag is set even when disposing is false, so a later Dispose() call does
            // nothing.
            this.disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            // Tells the runtime that no finalizer run is needed, because cleanup has already
            // happened.
            GC.SuppressFinalize(this);
        }
    }
}
