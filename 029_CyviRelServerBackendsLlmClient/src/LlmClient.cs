/*
 * A client that sends text-processing jobs to a remote AI service over HTTP, plus usage-statistics
 * and value-list-indexing calls. Most methods check their request first and return a typed error
 * response without any network call when required input is missing. Valid requests are sent
 * through the base class's PostAsync or GetAsync to a relative path, and the response body is read
 * back with Newtonsoft.Json. In the methods that have a try/catch, any exception from sending or
 * parsing becomes an error response instead of being thrown. The feedback and value-list methods
 * have no catch, so their errors reach the caller.
 */
using CyviRel.ServerBackends.Client.Http;
using CyviRel.ServerBackends.Common.Http;
using CyviRel.ServerBackends.Llm.Client.Ask;
using CyviRel.ServerBackends.Llm.Client.Chat;
using CyviRel.ServerBackends.Llm.Client.Extract;
using CyviRel.ServerBackends.Llm.Client.Feedback;
using CyviRel.ServerBackends.Llm.Client.RateLimit;
using CyviRel.ServerBackends.Llm.Client.Rank;
using CyviRel.ServerBackends.Llm.Client.Summarize;
using CyviRel.ServerBackends.Llm.Client.Translate;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CyviRel.ServerBackends.Llm.Client
{
    /// <summary>
    /// Connection details and the HTTP plumbing come from the base class; this class only decides
    /// the path, body and response type for each operation.
    /// </summary>
    public class LlmClient : CyviRel.ServerBackends.Common.Http.AbstractClient, ILlmService
    {
        public LlmClient(HttpClientConfiguration configuration) : base(configuration)
        {
        }


        /// <summary>
        /// A null request, a null FilePlainTexts and an empty FilePlainTexts all fail the first
        /// check with a 400 NoText response.
        /// </summary>
        public async Task<SummarizeResponse> SummarizeAsync(SummarizeRequest request, CancellationToken cancellationToken = new CancellationToken())
        {
            if (request?.FilePlainTexts == null || !request.FilePlainTexts.Any())
            {
                return OpenAiResponse.CreateErrorResponse<SummarizeResponse>(
                    "No summary could be provided as the object being summarized did not contain any text.", 400,
                    "No text found in FilePlainTexts parameter",
                    ErrorCode.NoText);
            }

            try
            {
                // The body is given as a delegate, so the StringContent is only built when
                // PostAsync calls it; the whole request, not just the texts, is serialized as
                // UTF-8 JSON.
                return await PostAsync("/summarize", () => new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"),
                                        async (response) => JsonConvert.DeserializeObject<SummarizeResponse>(await response.Content.ReadAsStringAsync()), cancellationToken: cancellationToken);
            }
            catch (Exception ex)
            {
                // Anything thrown by the call or the deserialization is wrapped with
                // ErrorCode.Generic, so the task completes with a response object rather than
                // faulting.
                return OpenAiResponse.CreateErrorResponse<SummarizeResponse>("No summary could be provided as the AI service returned an error.", ErrorCode.Generic, ex);
            }
        }

    
        public async Task<ExtractResponse> ExtractAsync(ExtractRequest request, CancellationToken cancellationToken = new CancellationToken())
        {
            // Either source of content is enough. The check fails only when there are no plain
            // texts and no file has data. For example, if FilePlainTexts is empty and Files holds
            // one file with zero-length or null FileData, the request is rejected, because null >
            // 0 is false for a missing array.
            if ((request?.FilePlainTexts == null || !request.FilePlainTexts.Any()) && (request?.Files == null || !request.Files.Any(f => f.FileData?.Length > 0)))
            {
                return OpenAiResponse.CreateErrorResponse<ExtractResponse>(
                    "No extraction could be performed as the object being analyzed did not contain any text or file data.", 400,
                    "No text found in FilePlainTexts parameter",
                    ErrorCode.NoText);
            }

            // This is checked after the content check, so a request lacking both content and
            // properties reports NoText, not NoProperties.
            if (request?.Properties == null || !request.Properties.Any())
                return OpenAiResponse.CreateErrorResponse<ExtractResponse>("The entities to extract must be specified.", 400, "No properties specified in Properties parameter", ErrorCode.NoProperties);

            try
            {
                // Unlike the other operations, the body here is built by the request's own
                // multipart conversion, which lets file bytes travel with the plain texts.
                return await PostAsync("/extract", () => request.ToMultipartContent(),
                                        async (response) => JsonConvert.DeserializeObject<ExtractResponse>(await response.Content.ReadAsStringAsync()), cancellationToken: cancellationToken);
            }
            catch (Exception ex)
            {
                return OpenAiResponse.CreateErrorResponse<ExtractResponse>("No entities could be extracted as the AI service returned an error.", ErrorCode.Generic, ex);
            }

        }

        public async Task<AskResponse> AskAsync(AskRequest request, CancellationToken cancellationToken = default)
        {
            if (request?.FilePlainTexts == null || !request.FilePlainTexts.Any())
            {
                return OpenAiResponse.CreateErrorResponse<AskResponse>(
                    "The question could not be answered as the object being analyzed did not contain any text.", 400,
                    "No text found in FilePlainTexts parameter",
                    ErrorCode.NoText);
            }

            // Whitespace-only questions count as missing. By this point request is already known
            // to be non-null.
            if (string.IsNullOrWhiteSpace(request?.Question))
            {
                return OpenAiResponse.CreateErrorResponse<AskResponse>("To get an answer, a question must be asked.", 400, "No text found in Question parameter", ErrorCode.NoQuestion);
            }

            try
            {
                // Ask, Rank and Chat pass throwException: true. Any exception raised then still
                // ends in this method's catch and becomes an error response.
                return await PostAsync("/ask", () => new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"),
                                       async (response) => JsonConvert.DeserializeObject<AskResponse>(await response.Content.ReadAsStringAsync()), throwException: true, cancellationToken: cancellationToken);
            }
            catch (Exception ex)
            {
                return OpenAiResponse.CreateErrorResponse<AskResponse>("The question could not be answered as the AI service returned an error.", ErrorCode.Generic, ex);
            }
        }

        public async Task ProvideFeedbackAsync(FeedbackRequest request, CancellationToken cancellationToken = default)
        {
            // This is thrown rather than returned, because the method returns no response object
            // that could carry an error.
            if (string.IsNullOrWhiteSpace(request?.PromptHistoryId))
            {
                throw new ArgumentException("Must provide prompt history ID.");
            }

            // No deserializer is passed, so nothing from the response body reaches the caller.
            // Failures from the post are not caught here.
            await PostAsync("/feedback", () => new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"), cancellationToken: cancellationToken);
        }

        public async Task<TranslateResponse> TranslateAsync(TranslateRequest request, CancellationToken cancellationToken = new CancellationToken())
        {
            if (request?.FilePlainTexts == null || !request.FilePlainTexts.Any())
            {
                return OpenAiResponse.CreateErrorResponse<TranslateResponse>(
                    "No translation could be provided as the object being translated did not contain any text.", 400,
                    "No text found in FilePlainTexts parameter",
                    ErrorCode.NoText);
            }

            // Dereferencing request without ?. is fine here, because the text check above already
            // returned for a null request.
            if (string.IsNullOrWhiteSpace(request.Language))
            {
                return OpenAiResponse.CreateErrorResponse<TranslateResponse>(
                    "No translation could be provided as the target language was not specified.", 400,
                                                                 "No text found in Language parameter",
                    ErrorCode.NoLanguage);
            }

            try
            {
                return await PostAsync("/translate", () => new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"),
                                        async (response) => JsonConvert.DeserializeObject<TranslateResponse>(await response.Content.ReadAsStringAsync()), cancellationToken: cancellationToken);
            }
            catch (Exception ex)
            {
                return OpenAiResponse.CreateErrorResponse<TranslateResponse>("No translation could be provided as the AI service returned an error.", ErrorCode.Generic, ex);
            }
        }

        public async Task<RankResponse> RankAsync(RankRequest request, CancellationToken cancellationToken = new CancellationToken())
        {
            // Properties are checked before Context, so a request missing both reports
            // NoProperties.
            if (request?.Properties == null || !request.Properties.Any())
            {
                return OpenAiResponse.CreateErrorResponse<RankResponse>(
                    "The properties could not be ranked as no properties were provided.", 400,
                    "No properties found in Properties parameter",
                    ErrorCode.NoProperties);
            }

            if (string.IsNullOrWhiteSpace(request?.Context))
            {
                return OpenAiResponse.CreateErrorResponse<RankResponse>(
                    "The properties could not be ranked as no context was provided.", 400,
                    "No text found in Context parameter",
                    ErrorCode.NoContext);
            }
            try
            {
                // A valid request is serialized whole as JSON, with no trimming of properties or
                // context.
                return await PostAsync("/rank", () => new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"),
                                                 async (response) => JsonConvert.DeserializeObject<RankResponse>(await response.Content.ReadAsStringAsync()), throwException: true, cancellationToken: cancellationToken);
            }
            catch (Exception ex)
            {
                return OpenAiResponse.CreateErrorResponse<RankResponse>(
                    "The properties could not be ranked as the AI service returned an error.", ErrorCode.Generic, ex);
            }
        }

        /// <summary>
        /// This follows the same pattern as ProvideFeedbackAsync, but posts to its own path and
        /// takes a different request type.
        /// </summary>
        public async Task ProvideSaveMetadataFeedbackAsync(SaveMetadataFeedbackRequest request, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(request?.PromptHistoryId))
            {
                throw new ArgumentException("Must provide prompt history ID.");
            }

            await PostAsync("/save-metadata-feedback", () => new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"), cancellationToken: cancellationToken);
        }

        /// <summary>
        /// A userId asks for that user's statistics; without one the subscription's are returned.
        /// </summary>
        public async Task<StatsResponse> GetStatsAsync(string userId, CancellationToken cancellationToken)
        {
            // The user id is percent-encoded before it goes into the query string. For example, "a
            // b" becomes "/usage?userId=a%20b". Only null or empty selects the bare path, so a
            // single space still produces "/usage?userId=%20". Exceptions are not caught here.
            return await GetAsync(string.IsNullOrEmpty(userId) ? "/usage" : "/usage?userId=" + Uri.EscapeDataString(userId), async (response) => JsonConvert.DeserializeObject<StatsResponse>(await response.Content.ReadAsStringAsync()), cancellationToken: cancellationToken);
        }

        public async Task<ChatResponse> ChatAsync(ChatRequest request, CancellationToken cancellationToken)
        {
            // A null request, null Messages and an empty list all give a nullable result that is
            // not true, so one comparison covers all three.
            if (request?.Messages?.Any() != true)
            {
                return OpenAiResponse.CreateErrorResponse<ChatResponse>(
                    "Please enter a question or request to get Aino going.", 400,
                    "Nothing found in Messages parameter",
                    ErrorCode.NoQuestion);
            }
            try
            {
                return await PostAsync("/chat", () => new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"),
                                       async (response) => JsonConvert.DeserializeObject<ChatResponse>(await response.Content.ReadAsStringAsync()), throwException: true, cancellationToken: cancellationToken);
            }
            catch (Exception)
            {
                // Unlike the other operations, the exception is dropped and only status 500 is
                // set, with no message or error code.
                return new ChatResponse() { HttpStatusCode = 500 };
            }
        }

        public async Task<int> StartValueListIndexOperationAsync(CancellationToken cancellationToken)
        {
            // The body factory returns null, so nothing is sent. The response text must be a plain
            // integer; otherwise int.Parse throws, and the exception is not caught here.
            return await PostAsync<int>("/valuelistindex/start", () => null, async (response) => int.Parse(await response.Content.ReadAsStringAsync()), throwException: false, cancellationToken: cancellationToken);
        }

        public async Task<ValueListIndexResponse> ValueListIndexAsync(ValueListIndexRequest indexRequest, CancellationToken cancellationToken)
        {
            // Only a null request is rejected. A request with no items is still posted.
            if (indexRequest == null)
            {
                throw new ArgumentNullException(nameof(indexRequest), "No value list items to process.");
            }

            // With throwException: false and no catch, what the caller gets on an HTTP failure
            // depends on the base class's PostAsync.
            return await PostAsync("/valuelistindex", () => new StringContent(JsonConvert.SerializeObject(indexRequest), Encoding.UTF8, "application/json"),
                async (response) => JsonConvert.DeserializeObject<ValueListIndexResponse>(await response.Content.ReadAsStringAsync()), throwException: false, cancellationToken: cancellationToken);
        }
    }
}
