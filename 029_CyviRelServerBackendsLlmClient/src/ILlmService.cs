using System.Threading;
using System.Threading.Tasks;

using CyviRel.ServerBackends.Llm.Client.Ask;
using CyviRel.ServerBackends.Llm.Client.Chat;
using CyviRel.ServerBackends.Llm.Client.Extract;
using CyviRel.ServerBackends.Llm.Client.Feedback;
using CyviRel.ServerBackends.Llm.Client.Rank;
using CyviRel.ServerBackends.Llm.Client.Summarize;
using CyviRel.ServerBackends.Llm.Client.Translate;

namespace CyviRel.ServerBackends.Llm.Client
{
    /// <summary>
    /// Defines the main contract for the communication with the LLM Service.
    /// </summary>
    public interface ILlmService
    {
        /// <summary>
        /// Calls the LLM service's /summarize endpoint.
        /// </summary>
        /// <param name="request">The summarize request</param>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <returns>The response from the service</returns>
        Task<SummarizeResponse> SummarizeAsync(SummarizeRequest request, CancellationToken cancellationToken);

        /// <summary>
        /// Calls the LLM service's /extract endpoint.
        /// </summary>
        /// <param name="request">The extract request</param>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <returns>The response from the service</returns>
        Task<ExtractResponse> ExtractAsync(ExtractRequest request, CancellationToken cancellationToken);

        /// <summary>
        /// Calls the LLM service's /ask endpoint.
        /// </summary>
        /// <param name="request">The ask request</param>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <returns>The response from the service</returns>
        Task<AskResponse> AskAsync(AskRequest request, CancellationToken cancellationToken);

        /// <summary>
        /// Calls the LLM service's /feedback endpoint.
        /// </summary>
        /// <param name="request">The feedback request</param>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <returns>Task</returns>
        Task ProvideFeedbackAsync(FeedbackRequest request, CancellationToken cancellationToken);

        /// <summary>
        /// Calls the LLM service's /translate endpoint.
        /// </summary>
        /// <param name="request">The translate request</param>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <returns>The response from the service</returns>
        Task<TranslateResponse> TranslateAsync(TranslateRequest request, CancellationToken cancellationToken);

        /// <summary>
        /// Calls the LLM service's /rank endpoint.
        /// </summary>
        /// <param name="request">The rank request</param>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <returns>The response from the service</returns>
        Task<RankResponse> RankAsync(RankRequest request, CancellationToken cancellationToken);

        /// <summary>
        /// Calls the LLM service's /save-metadata-feedback endpoint.
        /// </summary>
        /// <param name="request">The save metadata feedback request</param>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <returns>Task</returns>
        Task ProvideSaveMetadataFeedbackAsync(SaveMetadataFeedbackRequest request, CancellationToken cancellationToken);

        /// <summary>
        /// Calls the LLM service's /chat endpoint.
        /// </summary>
        /// <param name="request">The chat request</param>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <returns>The response from the service</returns>
        Task<ChatResponse> ChatAsync(ChatRequest request, CancellationToken cancellationToken);

        /// <summary>
        /// Calls the LLM service's /start-generation endpoint to begin an asynchronous value list index
        /// generation operation.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <returns>The ID of the started operation</returns>
        Task<int> StartValueListIndexOperationAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Calls the LLM service's /valuelist/index endpoint to perform a blocking request for index extraction for value items.
        /// </summary>
        /// <param name="request">The request</param>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <returns>The response from the service</returns>
        Task<ValueListIndexResponse> ValueListIndexAsync(ValueListIndexRequest request, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Describes a mode used for processing.
    /// </summary>
    public enum ProcessingMode
    {
        /// <summary>
        /// Default, not specified.
        /// </summary>
        Default,
        /// <summary>
        /// Text-based models.
        /// </summary>
        Text,
        /// <summary>
        /// Image-based models.
        /// </summary>
        Images,
        /// <summary>
        /// Enhanced PDF models.
        /// </summary>
        EnhancedPdf
    }

    /// <summary>
    /// Contains the topological version.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal static class TopologicalVersion
    {
        /// <summary>
        /// These are const fields, so the compiler copies their values into every place that uses
        /// them. Any assembly compiled against them keeps the old numbers until it is rebuilt.
        /// </summary>
        public const int MAJOR = 26;
        public const int MINOR = 8;
        public const int BUILD = 12;
        public const int PATCH = 0;
        public const string VERSION_STRING = "26.8.12.0";
        /// <summary>
        /// SEMVER_STRING is the first three parts only, with PATCH left out. With 26, 8 and 12 it
        /// reads "26.8.12". It must be edited together with MAJOR, MINOR and BUILD.
        /// </summary>
        public const string SEMVER_STRING = "26.8.12";
        public const string BRANCH = "main";
    }
}
