/*
 * Acts as the "search_vault" chat tool: InvokeAsync parses the model's JSON arguments and chooses
 * one of three paths from the query category in the response context. The document-retrieval path
 * runs an index search and drops duplicate results. The summarization path either reads the full
 * text of the single selected object or searches and then fetches full text for each distinct hit,
 * both capped at 10 MB. The content path returns the search results as they come. Every path
 * returns a camelCase JSON SearchToolResponse, and the constructor builds the Search and
 * TextRetriever helpers that all paths share.
 */
using CyviRel.Aino.Client;
using CyviRel.Aino.Helpers;
using CyviRel.Aino.Model.VaultExtensions;
using CyviRel.ServerBackends.Llm.Client.Chat;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using SolviVio.Configuration.Logging;

using ObjectFile = CyviRel.ServerBackends.Common.Model.ObjectFile;
using ObjVer = CyviRel.ServerBackends.Common.Model.ObjVer;

namespace CyviRel.Aino.Chat
{
    /// <summary>
    /// Implementation of search tool for doing one or multiple type searches.
    /// </summary>
    public class SearchTool : IChatToolImplementation
    {
        /// <summary>
        /// Private logger object
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// Indicates whether this tool was invoked
        /// </summary>
        public bool WasInvoked { get; private set; }

        /// <summary>
        /// Private AinoLlmClient service for calling the Aino server backend.
        /// </summary>
        private readonly AinoLlmClient llmService;

        /// <summary>
        /// Private Azure Search client used to query the Azure cloud index vault for file ids
        /// </summary>
        private readonly Search search;

        /// <summary>
        /// Vault connection
        /// </summary>
        private readonly IVault vault;

        /// <summary>
        /// Vault connection with permanent session id
        /// </summary>
        private readonly IVault permanentVault;

        /// <summary>
        /// Context info for the current chat turn
        /// </summary>
        private readonly ChatTurnContext chatTurnContext;

        /// <summary>
        /// Maximum number of search results
        /// </summary>
        private readonly int searchResultsCount;

        /// <summary>
        /// Retriever class for vault text retrieval.
        /// </summary>
        private readonly TextRetriever textRetriever;

        /// <summary>
        /// Private tool params class for json deserialization
        /// </summary>
        private class ToolParams
        {
            /// <summary>
            /// Actual query
            /// </summary>
            public string Text { get; set; }
        }

        /// <summary>
        /// Implementation of IEqualityComparer for SearchResult (unique objvers for search results)
        /// </summary>
        private class UniqueObjVerSearchResultComparer : IEqualityComparer<SearchResult>
        {
            /// <summary>
            /// Equals
            /// </summary>
            /// <param name="x"></param>
            /// <param name="y"></param>
            /// <returns></returns>
            public bool Equals(SearchResult x, SearchResult y)
            {
                // Two results count as equal only when both the object version and the file id
                // match, so two files of one object version stay as separate results.
                return x.ObjVer.Equals(y.ObjVer) && x.ObjectFile.Id == y.ObjectFile.Id;
            }

            /// <summary>
            /// Get hash code
            /// </summary>
            /// <param name="x"></param>
            /// <returns></returns>
            public int GetHashCode(SearchResult x)
            {
                // The arithmetic is wrapped in unchecked so that overflow in the multiply and add
                // wraps around instead of throwing in a checked build.
                unchecked
                {
                    const int PRIME1 = -1577957;
                    const int PRIME2 = -92821;

                    // The hash uses the same two fields as Equals, so results that compare equal
                    // always get the same hash, as Distinct requires.
                    int hash = PRIME1;
                    // The object-version hash is mixed and scaled before the file id is added, so
                    // swapping the two values gives a different hash.
                    hash = (hash + x.ObjVer.GetHashCode()) * PRIME2;
                    hash = hash + x.ObjectFile.Id.GetHashCode();
                    return hash;
                }
            }
        }

        /// <summary>
        /// Tool definitions
        /// </summary>
        public ChatToolDefinition Definition => new ChatToolDefinition
        {
            Name = "search_vault",
            Description = "Searches the vault for contents that match the user's query. Returns the most relevant chunks of text that can be used to answer a question.",
            ParametersJson = JsonConvert.SerializeObject(
            new Dictionary<string, object>
            {
                { "type", "object" },
                {
                    "properties",
                    new Dictionary<string, object>
                    {
                        {
                            "text",
                            new Dictionary<string, object>
                            {
                                { "type", "string" },
                                { "description", "Search query." },
                            }
                        },
                    }
                },
                { "required", new List<string> { "text" } }
            },
            new JsonSerializerSettings()
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            })
        };

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="llmService"></param>
        /// <param name="chatTurnContext"></param>
        /// <param name="vault"></param>
        /// <param name="permanentVault"></param>
        /// <param name="searchResultsCount"></param>
        public SearchTool(AinoLlmClient llmService, ChatTurnContext chatTurnContext, IVault vault, IVault permanentVault, int searchResultsCount)
        {
            this.logger = LogManager.GetLogger(typeof(SearchTool));
            this.llmService = llmService;
            this.chatTurnContext = chatTurnContext;
            this.vault = vault;
            this.permanentVault = permanentVault;
            // Search gets only the session vault, while the retriever also gets the
            // permanent-session vault for reading file contents.
            this.search = new Search(this.vault, this.llmService);
            this.textRetriever = new TextRetriever(this.vault, this.permanentVault);
            this.searchResultsCount = searchResultsCount;
        }

        /// <summary>
        /// Search the index.
        /// </summary>
        /// <param name="unvalidatedArgumentsJson">Arguments.</param>
        /// <param name="chatResponseContext">Response context.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Tool response.</returns>
        /// <exception cref="ArgumentException"></exception>
        public async Task<string> InvokeAsync(string unvalidatedArgumentsJson, ChatResponseContext chatResponseContext, CancellationToken cancellationToken)
        {
            // The raw, unvalidated argument JSON is logged at info level as received.
            logger.Info($"Invoking {nameof(SearchTool)} with arguments {unvalidatedArgumentsJson}");

            // The flag is set before parsing, so it stays true even when parsing fails and the
            // ArgumentException below is thrown.
            WasInvoked = true;
            // The "text" property of the arguments maps onto ToolParams.Text. A JSON object
            // without "text" still parses and leaves Text null, and that null query is passed on.
            var parsedParams = JsonConvert.DeserializeObject<ToolParams>(unvalidatedArgumentsJson, new JsonSerializerSettings()
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });

            // Deserialization returns null for empty input or a literal JSON null, and that case
            // reaches the exception at the end.
            if (parsedParams != null)
            {
                // A missing response context or category falls back to Other, which takes the
                // content search path like DocumentContentQueries.
                var queryType = chatResponseContext?.QueryCategory ?? ChatInputCategory.Other;
                logger.Info($"Question category is {queryType}.");

                // DocumentContentQueries and every unlisted category, including the Other
                // fallback, take the content path. Only Summarization and DocumentRetrieval take
                // their own paths.
                switch (queryType)
                {
                    case ChatInputCategory.DocumentContentQueries:
                        return await DocumentContentQueryAsync(parsedParams.Text, chatResponseContext, cancellationToken);

                    case ChatInputCategory.Summarization:
                        return await SummarizationQueryAsync(parsedParams.Text, chatResponseContext, cancellationToken);

                    case ChatInputCategory.DocumentRetrieval:
                        return await DocumentQueryAsync(parsedParams.Text, chatResponseContext, cancellationToken);

                    default:
                        return await DocumentContentQueryAsync(parsedParams.Text, chatResponseContext, cancellationToken);
                }
            }

            throw new ArgumentException($"Failed to parse {unvalidatedArgumentsJson}");
        }

        /// <summary>
        /// Async method for handling file specific questions.
        /// </summary>
        /// <param name="query">query.</param>
        /// <param name="chatResponseContext">Response context.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Response.</returns>
        private async Task<string> DocumentQueryAsync(string query, ChatResponseContext chatResponseContext, CancellationToken cancellationToken)
        {
            Stopwatch sw = Stopwatch.StartNew();
            logger.Info($"Running document search.");
            // Runs the index search, limited to the result count given to the constructor.
            SearchToolResponse searchResponse = await search.SearchAsync(
                query,
                chatTurnContext,
                chatResponseContext,
                this.searchResultsCount,
                cancellationToken);

            // The category is stamped on the response so the consumer of the JSON knows which path
            // produced it.
            searchResponse.QueryCategory = ChatInputCategory.DocumentRetrieval;

            logger.Debug($"Processing search results.");
            // Distinct with the comparer keeps the first result for each object version and file
            // id pair and preserves the search's order. For example, hits A/f1, A/f1, A/f2 become
            // A/f1, A/f2.
            searchResponse.SearchResults = searchResponse
                .SearchResults
                .Distinct(new UniqueObjVerSearchResultComparer()) // Filter out duplicate SearchResults
                .Select(response =>
                {
                    return response;
                })
                .ToList();
            sw.Stop();
            logger.Info($"Returning search tool response.");
            logger.Info($"DocumentQueryAsync runtime (ms): {sw.ElapsedMilliseconds}");
            // camelCase property names keep the serialized response in the same naming style as
            // the tool's parameter schema.
            return JsonConvert.SerializeObject(searchResponse, new JsonSerializerSettings()
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
        }

        /// <summary>
        /// Async method for handling summarization questions.
        /// </summary>
        /// <param name="query">query.</param>
        /// <param name="chatResponseContext">Response context.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Response.</returns>
        private async Task<string> SummarizationQueryAsync(string query, ChatResponseContext chatResponseContext, CancellationToken cancellationToken)
        {
            Stopwatch sw = Stopwatch.StartNew();
            logger.Info($"Running summarization query.");
            // A single running total is captured by the filter lambdas below. It only grows as
            // items are checked, so once the cap is passed every later item is rejected as well.
            long currentSize = 0;
            // The size cap is 10 × 2^20 = 10,485,760 bytes of logical file size.
            long maxSizeForFiles = 10 * (long)Math.Pow(2, 20); // 10MB
            // This branch runs only when exactly one object is selected. A null context, no
            // selection or several selected objects all go to the index search below.
            if (this.chatTurnContext.SelectedObjectContext?.SelectedObjectInfo?.Count() == 1)
            {
                ObjectData objectData = this.chatTurnContext.SelectedObjectContext.SelectedObjectInfo.First();
                // Only ObjID is used afterwards, and TextRetriever.GetText(ObjID) resolves the
                // latest version. The text therefore comes from the latest version, whatever
                // version the selection named.
                MFilesAPI.ObjVer objVer = ObjVerBuilder.FromObjectData(objectData).Build();

                var swObjFiles = Stopwatch.StartNew();
                // Takes the first ten files of the object and labels them "Id : 1" to "Id : 10".
                // It then keeps files while the running size stays below the cap. For example,
                // sizes of 4 MB, 5 MB and 2 MB give totals of 4 MB and 9 MB (both kept) and 11 MB
                // (dropped).
                List<SearchResult> result = textRetriever
                    .GetText(objVer.ObjID)
                    .Take(10)
                    .Select((objectFile, i) => new
                    {
                        SearchResult = new SearchResult()
                        {
                            Title = objectFile.Title,
                            Contents = objectFile.PlainText,
                            ResultLabel = "Id : " + (i + 1).ToString(),
                            ObjVer = TypeConversionUtils.CreateObjVer(objVer),
                            ObjectFile = objectFile,
                        },
                        objectFile.LogicalSize
                    })
                    .Where(x =>    // By only taking results until max size, we disregard result count with custom contents
                    {
                        // The size is added before the comparison, so a file that pushes the total
                        // to exactly 10 MB is also dropped. The lambdas run only when ToList
                        // enumerates the chain.
                        currentSize += x.LogicalSize;
                        return currentSize < maxSizeForFiles;
                    })
                    .Select(x => x.SearchResult)
                    .ToList();
                // Create the metadata search answer using the chat response structure.
                logger.Debug($"Creating search tool response object.");
                // SearchTime here covers only the file and text retrieval, because this branch
                // does no index search.
                SearchToolResponse response = new SearchToolResponse()
                {
                    ResultType = SearchToolResponse.SearchResultType.FullText,
                    SearchResults = result,
                    SearchTime = swObjFiles.ElapsedMilliseconds,
                    QueryCategory = ChatInputCategory.Summarization,
                };
                sw.Stop();
                logger.Info($"SummarizationQueryAsync Runtime (ms): {sw.ElapsedMilliseconds}");
                return JsonConvert.SerializeObject(response, new JsonSerializerSettings()
                {

                    ContractResolver = new CamelCasePropertyNamesContractResolver()
                });
            }
            else
            {
                logger.Debug($"Searching the index.");
                // In this branch the search only finds candidate objects; their snippets are
                // replaced below by the full text of every file of each object.
                SearchToolResponse response = await search.SearchAsync(
                    query: query,
                    chatRequestContext: chatTurnContext,
                    chatResponseContext: chatResponseContext,
                    searchResultsCount,
                    cancellationToken);

                logger.Debug($"Retrieving text of objects returned from the search using M-Files API.");
                Stopwatch swTextRetrieval = Stopwatch.StartNew();

                // Duplicate hits are reduced to the first hit per object version, and all files of
                // each object are then fetched. Labels restart at "Id : 1" for each object. If the
                // search returns a null result list, the null-conditional makes results null, and
                // that null is what gets serialized.
                List<SearchResult> results = response
                    .SearchResults?
                    .GroupBy(x => x.ObjVer).Select(g => g.First()) // Filter out duplicate SearchResults
                    .Select(x => textRetriever
                        .GetText(x.ObjVer)
                        .Select((objectFile, i) => new
                        {
                            SearchResult = new SearchResult()
                            {
                                Title = objectFile.Title,
                                Contents = objectFile.PlainText,
                                ObjVer = x.ObjVer,
                                ResultLabel = "Id : " + (i + 1).ToString(),
                                ObjectFile = objectFile,
                            },
                            objectFile.LogicalSize
                        })
                        .ToList())
                    .Where(x => // Only take objects until the max size is reached
                    {
                        // The cap is applied per object, so an object's files are kept or dropped
                        // together. For example, objects of 6 MB and 5 MB give totals of 6 MB
                        // (kept) and 11 MB (dropped). A smaller object after that is dropped too,
                        // because the total keeps growing.
                        var nrOfCharacters = x.Select(i => i.LogicalSize).Sum();
                        currentSize += nrOfCharacters;
                        return currentSize < maxSizeForFiles;
                    })
                    .SelectMany(x => x.Select(i => i.SearchResult))
                    .ToList();

                logger.Debug($"Preparing a search tool response object.");
                // The reported time adds the index search time to the full-text retrieval time for
                // this branch.
                SearchToolResponse searchToolResponse = new SearchToolResponse()
                {
                    ResultType = SearchToolResponse.SearchResultType.FullText,
                    SearchResults = results,
                    SearchTime = response.SearchTime + swTextRetrieval.ElapsedMilliseconds
                };
                sw.Stop();
                logger.Info($"SummarizationQueryAsync Runtime (ms): {sw.ElapsedMilliseconds}");
                return JsonConvert.SerializeObject(searchToolResponse, new JsonSerializerSettings()
                {
                    ContractResolver = new CamelCasePropertyNamesContractResolver()
                });
            }
        }

        /// <summary>
        /// Async method for handling document content questions.
        /// </summary>
        /// <param name="query">query.</param>
        /// <param name="chatResponseContext">Response context.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Response.</returns>
        private async Task<string> DocumentContentQueryAsync(string query, ChatResponseContext chatResponseContext, CancellationToken cancellationToken)
        {
            Stopwatch sw = Stopwatch.StartNew();
            logger.Info($"Running document content search.");
            SearchToolResponse searchResponse = await search.SearchAsync(
                    query,
                    chatTurnContext,
                    chatResponseContext,
                    this.searchResultsCount,
                    cancellationToken);

            // Tags the response with the content category, including when the default case routed
            // an unlisted category here.
            searchResponse.QueryCategory = ChatInputCategory.DocumentContentQueries;

            logger.Debug($"Processing search results.");

            // ToList copies the results into a new list without filtering, so unlike the retrieval
            // path this path keeps any duplicate hits.
            searchResponse.SearchResults = searchResponse
                .SearchResults
                .ToList();

            sw.Stop();
            logger.Info($"DocumentContentQueryAsync Runtime (ms): {sw.ElapsedMilliseconds}");

            // The response goes back to the chat loop as a camelCase JSON string, like the other
            // two paths.
            return JsonConvert.SerializeObject(searchResponse, new JsonSerializerSettings()
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
        }
    }
}
