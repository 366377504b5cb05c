using CyviRel.Aino.Chat;
using CyviRel.Aino.Client;
using CyviRel.Aino.Configuration;
using CyviRel.Aino.Dashboard;
using CyviRel.Aino.Helpers;
using CyviRel.Aino.Model;
using CyviRel.Aino.Model.VaultExtensions;
using CyviRel.Extensibility.Applications;
using CyviRel.ServerBackends.Llm.Client;
using CyviRel.ServerBackends.Llm.Client.Ask;
using CyviRel.ServerBackends.Llm.Client.Chat;
using CyviRel.ServerBackends.Llm.Client.Extract;
using CyviRel.ServerBackends.Llm.Client.Feedback;
using CyviRel.ServerBackends.Llm.Client.Rank;
using CyviRel.ServerBackends.Llm.Client.Summarize;
using CyviRel.ServerBackends.Llm.Client.Translate;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SubscriptionService.Contracts.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ObjectFile = CyviRel.ServerBackends.Common.Model.ObjectFile;
using VaultConversationOperations = CyviRel.Aino.Helpers.VaultConversationOperations;

namespace CyviRel.Aino
{
    /// <summary>
    /// The vault extension methods the assistant's client calls. Each takes the request model of
    /// its name (positional arguments "0", "1", ...) and answers with the language-model service's
    /// response, the chat history or the usage statistics, as JSON.
    /// </summary>
    public class AinoVaultExtensionMethods : MarshalByRefObject, IExtensionMethodTarget, IService
    {
        public const string Summarize = "Summarize";
        public const string Translate = "Translate";
        public const string Ask = "Ask";
        public const string Extract = "Extract";
        public const string Rank = "Rank";
        public const string ProvideFeedback = "ProvideFeedback";
        public const string SetMetadata = "SetMetadata";
        public const string Chat = "Chat";
        public const string GetConversationHistory = "GetConversationHistory";
        public const string GetChatTurnsForConversation = "GetChatTurnsForConversation";
        public const string GetConversationById = "GetConversationById";
        public const string DeleteConversation = "DeleteConversation";
        public const string UpdateConversation = "UpdateConversation";
        public const string GetStats = "GetStats";

        /// <summary>
        /// The access check allows only the names in this list. A new method constant must be added
        /// here as well as to the switch, or every call to it is refused.
        /// </summary>
        private static readonly string[] Methods =
        {
            Summarize, Translate, Ask, Extract, Rank, ProvideFeedback, SetMetadata, Chat,
            GetConversationHistory, GetChatTurnsForConversation, GetConversationById, DeleteConversation, UpdateConversation, GetStats
        };

        private readonly AinoLlmClient llmClient;
        private readonly AinoConfiguration configuration;
        private readonly AinoDashboardData dashboardData;
        private readonly QuotaGate quotaGate;
        private readonly RateLimitRouter rateLimitRouter;
        private readonly Vault permanentVault;

        public string Name => nameof(AinoVaultExtensionMethods);

        public Guid Guid => new Guid("b6f1d0a4-7c2e-4e59-9a3b-5d8e2f1c0a47");

        internal AinoVaultExtensionMethods(AinoLlmClient llmClient, AinoConfiguration configuration, AinoDashboardData dashboardData, QuotaGate quotaGate, RateLimitRouter rateLimitRouter, Vault permanentVault)
        {
            this.llmClient = llmClient;
            this.configuration = configuration;
            this.dashboardData = dashboardData;
            this.quotaGate = quotaGate;
            this.rateLimitRouter = rateLimitRouter;
            this.permanentVault = permanentVault;
        }

        /// <summary>
        /// Only the methods above, and only for users the configuration lets use the assistant.
        /// </summary>
        public bool CheckExtensionMethodAccess(IOperationContext operationContext, string instance, string method)
        {
            // The session user of the transaction vault is the user checked here, and the same
            // user is sent with every request.
            var vault = operationContext.TransactionVault;
            return Methods.Contains(method) &&
                   VaultOperations.IsUserAuthorized(vault, this.configuration.UserGroupData, vault.SessionInfo.UserID, this.configuration.AllowReadOnlyUsers);
        }

        public string ExecuteExtensionMethod(IOperationContext operationContext, string instance, string method, string input)
        {
            var vault = operationContext.TransactionVault;
            // Nothing cancels the service calls. Each call blocks through
            // GetAwaiter().GetResult(), which rethrows the call's own exception rather than an
            // AggregateException.
            var token = CancellationToken.None;
            switch (method)
            {
                case Summarize:
                {
                    var request = JsonConvert.DeserializeObject<VaultExtensionSummarizeRequest>(input);
                    var objVer = VaultOperations.GetLatestObjectVer(vault, request.ObjectData);
                    var summarizeRequest = this.ObjectRequest(new SummarizeRequest(), vault, request.ObjectData, objVer);
                    // Names are matched ignoring case. A null RequestData, a missing name or an
                    // unknown name leaves the request's own default.
                    if (Enum.TryParse(request.RequestData?.SummaryLength, true, out SummaryLength length))
                        summarizeRequest.SummaryLength = length;
                    if (Enum.TryParse(request.RequestData?.WritingStyle, true, out SummaryWritingStyle style))
                        summarizeRequest.SummaryWritingStyle = style;
                    if (Enum.TryParse(request.RequestData?.SummaryFormat, true, out SummaryFormat format))
                        summarizeRequest.SummaryFormat = format;
                    return this.Answer(AinoRequestType.Summarize, () => this.llmClient.SummarizeAsync(summarizeRequest, token).GetAwaiter().GetResult());
                }
                case Translate:
                {
                    // Text the client sends (an answer or a summary) is translated as it is;
                    // without it, the text of the object's files.
                    var request = JsonConvert.DeserializeObject<VaultExtensionTranslateRequest>(input);
                    var objVer = VaultOperations.GetLatestObjectVer(vault, request.ObjectData);
                    var translateRequest = this.ObjectRequest(new TranslateRequest { Language = request.RequestData?.TargetLanguage }, vault, request.ObjectData, objVer);
                    // An empty source text counts as absent, so the object's files are translated
                    // instead.
                    if (!string.IsNullOrEmpty(request.RequestData?.SourceText))
                        translateRequest.Files = new List<ObjectFile> { new ObjectFile { PlainText = request.RequestData.SourceText } };
                    return this.Answer(AinoRequestType.Translate, () => this.llmClient.TranslateAsync(translateRequest, token).GetAwaiter().GetResult());
                }
                case Ask:
                {
                    var request = JsonConvert.DeserializeObject<VaultExtensionAskRequest>(input);
                    var objVer = VaultOperations.GetLatestObjectVer(vault, request.ObjectData);
                    var askRequest = this.ObjectRequest(new AskRequest { Question = request.RequestData?.Query, Properties = VaultOperations.GetPropertyDescriptions(vault) }, vault, request.ObjectData, objVer);
                    return this.Answer(AinoRequestType.Ask, () => this.llmClient.AskAsync(askRequest, token).GetAwaiter().GetResult());
                }
                case Extract:
                {
                    // The map's setter is internal, so the map is read here: the properties
                    // marked true are extracted.
                    var request = JsonConvert.DeserializeObject<VaultExtensionExtractRequest>(input);
                    // Reads the second positional argument ("1") from the raw JSON and matches the
                    // key ignoring case. The map's keys must parse as integers (property
                    // definition ids).
                    var map = (JObject.Parse(input)["1"] as JObject)?.GetValue(nameof(ExtractData.PropertiesMap), StringComparison.OrdinalIgnoreCase);
                    // A missing RequestData is created so the map can be stored on it.
                    request.RequestData = request.RequestData ?? new ExtractData();
                    // Without a map the dictionary is empty, so the request carries no properties
                    // to extract.
                    request.RequestData.PropertiesMap = map?.ToObject<Dictionary<int, bool>>() ?? new Dictionary<int, bool>();
                    var objVer = VaultOperations.GetLatestObjectVer(vault, request.ObjectData);
                    var extractRequest = this.ObjectRequest(new ExtractRequest
                    {
                        ClassId = vault.ObjectOperations.GetObjectInfo(objVer, true).Class,
                        Properties = request.RequestData.PropertiesMap.Where(p => p.Value).Select(p => Describe(vault.PropertyDefOperations.GetPropertyDef(p.Key))).ToList()
                    }, vault, request.ObjectData, objVer);
                    return this.Answer(AinoRequestType.Extract, () => this.llmClient.ExtractAsync(extractRequest, token).GetAwaiter().GetResult());
                }
                case Rank:
                {
                    // Ranks the properties the user may edit by the text of the object, for the
                    // choice of what to extract.
                    var request = JsonConvert.DeserializeObject<VaultExtensionExtractRequest>(input);
                    var objVer = VaultOperations.GetLatestObjectVer(vault, request.ObjectData);
                    var rankRequest = new RankRequest
                    {
                        UserId = vault.SessionInfo.UserID,
                        Private = VaultOperations.IsObjVerPrivate(vault, objVer),
                        Context = string.Join("\n", this.Files(vault, request.ObjectData, objVer).Select(f => f.PlainText)),
                        Properties = VaultOperations.GetPropertyDescriptions(vault)
                    };
                    return this.Answer(AinoRequestType.Rank, () => this.llmClient.RankAsync(rankRequest, token).GetAwaiter().GetResult());
                }
                case ProvideFeedback:
                {
                    var request = JsonConvert.DeserializeObject<VaultExtensionProvideFeedbackRequest>(input);
                    this.llmClient.ProvideFeedbackAsync(new FeedbackRequest { PromptHistoryId = request.PromptHistoryId, Feedback = request.Feedback, FeedbackText = request.FeedbackText }, token).GetAwaiter().GetResult();
                    // Feedback skips the quota gate. It is counted on the dashboard only after the
                    // service call returns without throwing.
                    this.dashboardData.LogEvent(AinoRequestType.Feedback, DateTime.UtcNow);
                    return "";
                }
                case SetMetadata:
                    return this.SetMetadataValue(vault, JsonConvert.DeserializeObject<VaultExtensionSetMetadataRequest>(input), token);
                case Chat:
                {
                    // The search tool works in the context of the turn the user sent last.
                    var messages = JsonConvert.DeserializeObject<VaultExtensionChatRequest>(input).RequestData?.Messages ?? new List<ChatRequestMessageData>();
                    // With no messages, the tool gets an empty context.
                    var tool = new SearchTool(this.llmClient, messages.LastOrDefault()?.Context ?? new ChatTurnContext(), vault, this.permanentVault, this.configuration.MaxSearchResultsCount);
                    var chatRequest = new ChatRequest
                    {
                        UserId = vault.SessionInfo.UserID,
                        Messages = messages.Select(m => new ChatMessage { Role = m.Role, Content = m.Content }).ToList(),
                        Tools = new List<ChatToolDefinition> { tool.Definition }
                    };
                    // The tool is sent as a definition the model may call and passed as the
                    // implementation that answers those calls.
                    return this.Answer(AinoRequestType.Chat, () => this.llmClient.ChatAsync(chatRequest, new IChatToolImplementation[] { tool }, token).GetAwaiter().GetResult());
                }
                case GetConversationHistory:
                {
                    // A missing, null or non-numeric LastSeenId leaves lastSeenId at 0.
                    uint.TryParse(JsonConvert.DeserializeObject<VaultExtensionGetConversationHistoryRequest>(input)?.LastSeenId, out var lastSeenId);
                    var conversations = VaultConversationOperations.GetConversationHistory(vault, lastSeenId, out var moreResults);
                    return JsonConvert.SerializeObject(new { Conversations = conversations, MoreResults = moreResults });
                }
                case GetChatTurnsForConversation:
                {
                    var request = JsonConvert.DeserializeObject<VaultExtensionPagedIdRequest>(input);
                    uint.TryParse(request.LastSeenId, out var lastSeenId);
                    // Unlike LastSeenId, the id is required: uint.Parse throws when it is missing
                    // or not numeric.
                    var chatTurns = VaultConversationOperations.GetChatTurnsForConversation(vault, uint.Parse(request.Id), lastSeenId, out var moreResults);
                    return JsonConvert.SerializeObject(new { ChatTurns = chatTurns, MoreResults = moreResults });
                }
                case GetConversationById:
                    return JsonConvert.SerializeObject(VaultConversationOperations.GetConversationById(vault, uint.Parse(JsonConvert.DeserializeObject<VaultExtensionIdRequest>(input).Id)));
                case DeleteConversation:
                    VaultConversationOperations.DeleteConversation(vault, uint.Parse(JsonConvert.DeserializeObject<VaultExtensionIdRequest>(input).Id));
                    return "";
                case UpdateConversation:
                {
                    // A conversation not yet in the vault (its id is the client's own) is added
                    // first, and a new title renames it; the turns are then stored under its id.
                    var request = JsonConvert.DeserializeObject<VaultExtensionUpdateConversationRequest>(input);
                    var turns = request.ChatTurnData?.ToList() ?? new List<ChatTurnData>();
                    // Only the first turn's conversation id is read. With no turns it is null, so
                    // a new conversation with a null id is upserted.
                    var conversationId = turns.FirstOrDefault()?.ConversationId;
                    var conversation = !uint.TryParse(conversationId, out var id) || request.NewConversationTitle != null
                        ? VaultConversationOperations.UpsertConversation(vault, new ConversationData { Id = conversationId, Title = request.NewConversationTitle })
                        : VaultConversationOperations.GetConversationById(vault, id);
                    // Every turn is moved to the stored conversation's id, whatever id it came
                    // with.
                    foreach (var turn in turns)
                        turn.ConversationId = conversation.Id;
                    var chatTurns = turns.Select(turn => VaultConversationOperations.UpsertChatTurn(vault, turn)).ToList();
                    return JsonConvert.SerializeObject(new { Conversation = conversation, ChatTurns = chatTurns });
                }
                case GetStats:
                {
                    var stats = this.rateLimitRouter.GetStats(vault.SessionInfo.UserID.ToString(), token);
                    // A quota result is turned into rate-limit statistics. Any other result is
                    // serialized as it is.
                    return JsonConvert.SerializeObject(stats is QuotaCheckResult quota ? RateLimitRouter.BuildRateLimitStatsFromQuotaResult(quota) : stats);
                }
            }

            // Reached only for names outside the switch, which the access check normally refuses
            // first.
            throw new NotSupportedException($"Unknown extension method {method}.");
        }

        /// <summary>
        /// Fills the request with the object's version, its files' text, whether it is private and
        /// who asks.
        /// </summary>
        private T ObjectRequest<T>(T request, Vault vault, ObjectData objectData, MFilesAPI.ObjVer objVer) where T : OpenAiRequest
        {
            request.UserId = vault.SessionInfo.UserID;
            request.ObjVer = TypeConversionUtils.CreateObjVer(objVer);
            request.Private = VaultOperations.IsObjVerPrivate(vault, objVer);
            request.Files = this.Files(vault, objectData, objVer);
            // Counted after Files is set. True only for two or more files.
            request.IsMultiFile = request.Files.Count() > 1;
            return request;
        }

        /// <summary>
        /// The file the client names, or all files of the object when it names none.
        /// </summary>
        private List<ObjectFile> Files(Vault vault, ObjectData objectData, MFilesAPI.ObjVer objVer)
        {
            // A FileId of 0 or less means no file was named, and it is passed on as -1.
            return TypeConversionUtils.CreateObjectFileList(VaultOperations.GetFiles(vault, objVer), vault, this.permanentVault, objVer, objectData.FileId > 0 ? objectData.FileId : -1, true);
        }

        private static PropertyDescription Describe(PropertyDef propertyDef)
        {
            return new PropertyDescription
            {
                Id = propertyDef.ID,
                Name = propertyDef.Name,
                DataType = TypeConversionUtils.MapPropertyDataType(propertyDef.DataType) ?? default,
                ValueListId = propertyDef.BasedOnValueList ? propertyDef.ValueList : (int?)null
            };
        }

        /// <summary>
        /// Asks the service only when the quota lets the vault use the assistant; counts the
        /// request on the dashboard and reports the usage.
        /// </summary>
        private string Answer<T>(AinoRequestType type, Func<T> call) where T : OpenAiResponse, new()
        {
            // When the quota check denies the feature, the service is never called and nothing is
            // logged or reported. The client gets an error response of type T with status 403.
            if (!this.quotaGate.IsAllowed(QuotaGate.AinoFeatureId, CancellationToken.None))
            {
                return JsonConvert.SerializeObject(OpenAiResponse.CreateErrorResponse<T>("The assistant is not included in the subscription of this vault.", 403, "Quota check denied the feature.", ErrorCode.RateLimit));
            }

            // An exception from the call propagates, and then neither the dashboard event nor the
            // usage is recorded.
            var response = call();
            this.dashboardData.LogEvent(type, DateTime.UtcNow);
            // Usage is reported without waiting for the report to finish.
            this.quotaGate.ReportUsageFireAndForget(QuotaGate.AinoFeatureId, response);
            return JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Saves the value as the property of the object and tells the service whether it was
        /// saved.
        /// </summary>
        private string SetMetadataValue(Vault vault, VaultExtensionSetMetadataRequest request, CancellationToken token)
        {
            // Outside the try: an unknown property id throws to the caller instead of producing
            // Failed feedback.
            var propertyDef = vault.PropertyDefOperations.GetPropertyDef(request.RequestData.PropertyId);
            var feedback = new SaveMetadataFeedbackRequest
            {
                PromptHistoryId = request.RequestData.PromptHistoryId,
                TargetPropertyId = propertyDef.ID,
                TargetPropertyDataType = TypeConversionUtils.MapPropertyDataType(propertyDef.DataType),
                MetadataValue = request.RequestData.MetadataValue,
                Status = SaveMetadataStatus.Saved
            };
            try
            {
                // Conversion, check-out, setting the value and check-in all sit in one try. Any
                // failure among them is reported as Failed together with the exception message.
                var value = PropertyValueUtils.GetPropertyValue(vault, request.RequestData.MetadataValue, propertyDef.ID, PropertyValueUtils.ValueListItemMode.NameOrInternalId, true);
                var checkedOut = vault.ObjectOperations.CheckOut(VaultOperations.GetLatestObjectVer(vault, request.ObjectData).ObjID);
                vault.ObjectPropertyOperations.SetProperty(checkedOut.ObjVer, value);
                vault.ObjectOperations.CheckIn(checkedOut.ObjVer);
            }
            catch (Exception ex)
            {
                feedback.Status = SaveMetadataStatus.Failed;
                feedback.FailureReason = ex.Message;
            }

            // The service is told the outcome only when the request carries a prompt history id.
            // The client gets the feedback either way.
            if (!string.IsNullOrEmpty(feedback.PromptHistoryId))
                this.llmClient.ProvideSaveMetadataFeedbackAsync(feedback, token).GetAwaiter().GetResult();
            return JsonConvert.SerializeObject(feedback);
        }
    }
}
