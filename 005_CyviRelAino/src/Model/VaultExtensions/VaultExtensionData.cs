/*
 * Plain data classes that Newtonsoft.Json binds to and from the JSON exchanged with the vault
 * extension. Each VaultExtension...Request wrapper names its properties "0", "1" and "2", so the
 * incoming object is read by argument position. The wrappers carry payloads such as chat messages,
 * object identity, folder, search and selection context, or summarize, translate and metadata
 * options. Protobuf-typed members (TypedValue, SearchCondition) go through GrpcConverter and keep
 * proto field names, while members typed object stay raw JSON.
 */
using CyviRel.Aino.Model.Grpc;
using CyviRel.Grpc;
using CyviRel.ServerBackends.Llm.Client;
using CyviRel.ServerBackends.Llm.Client.Chat;
using MFilesAPI;
using Newtonsoft.Json;
using System.Collections.Generic;
using ObjectVersion = MFilesAPI.ObjectVersion;
using TypedValue = CyviRel.Grpc.TypedValue;
using SearchCondition = CyviRel.Grpc.SearchCondition;

namespace CyviRel.Aino.Model.VaultExtensions
{
    public class ChatData
    {
        public List<ChatRequestMessageData> Messages { get; set; }
    }

    public class ChatRequestMessageData
    {
        public ChatRole Role { get; set; }
        public string Content { get; set; }
        /// <summary>
        /// Context is per message, so each message in a chat can carry its own selection, folder or
        /// search snapshot.
        /// </summary>
        public ChatTurnContext Context { get; set; }
    }

    /// <summary>
    /// Nothing in this class ties ContextMode to which of the three snapshot members is filled;
    /// that is left to the code reading it.
    /// </summary>
    public class ChatTurnContext
    {
        public ClientSideContextMode ContextMode { get; set; }
        public SelectedObjectContextData SelectedObjectContext { get; set; }
        public FolderContextData FolderContext { get; set; }
        public SearchContextData SearchResultsContext { get; set; }
        public long Ts { get; set; }
    }

    public class ChatTurnData
    {
        public string Id { get; set; }

        public bool Persisted { get; set; }
        public string ConversationId { get; set; }
        public long Ts { get; set; }
        public long ModTs { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// Typed as object, so Newtonsoft leaves each message as a JToken, a JObject for JSON
        /// objects, instead of binding it to a class.
        /// </summary>
        public List<object> Messages { get; set; }
        public ChatTurnContext Context { get; set; }
    }

    public class ConversationData
    {
        public string Id { get; set; }

        public bool Persisted { get; set; }
        public string Title { get; set; }
        public long Ts { get; set; }
        public long ModTs { get; set; }
    }

    /// <summary>
    /// Adds the objects listed in the folder to the folder description inherited from
    /// FolderInfoData.
    /// </summary>
    public class FolderContextData : FolderInfoData
    {
        [JsonProperty("folderListingObjectInfo")]
        public List<ObjectData> FolderListingObjectInfo { get; set; }
    }

    public class FolderInfoData
    {
        /// <summary>
        /// Only "id" and "type" are renamed. Other members rely on Newtonsoft's default name
        /// matching, which ignores case when reading.
        /// </summary>
        [JsonProperty("id")]
        public string FolderId { get; set; }

        [JsonProperty("type")]
        public MFFolderDefType FolderType { get; set; }

        public string DisplayName { get; set; }

        public FolderInfoViewData ViewData { get; set; }

        /// <summary>
        /// Goes through GrpcConverter, so it appears in proto JSON form with snake_case names, not
        /// the C# property layout.
        /// </summary>
        [JsonConverter(typeof(GrpcConverter<TypedValue>))]
        public TypedValue PropertyData { get; set; }

        public FolderInfoTraditionalData TraditionalData { get; set; }

        /// <summary>
        /// Kept as raw JSON with no type imposed.
        /// </summary>
        public object SearchData { get; set; }

        public FolderInfoExternalData ExternalData { get; set; }
        
        /// <summary>
        /// Same type recursively, so each parent folder can carry its own parent list.
        /// </summary>
        public List<FolderInfoData> ParentFolders { get; set; }

        public class FolderInfoViewData
        {
            public int Id { get; set; }
        }

        public class FolderInfoTraditionalData
        {
            public int ValueListItemId { get; set; }
        }

        public class FolderInfoExternalData
        {
            public string Id { get; set; }
            public string ExternalRepositoryName { get; set; }
        }
    }

    public class ObjectData
    {
        public int Type { get; set; }
        public int Id { get; set; }
        public string Guid { get; set; }
        public int Version { get; set; }
        /// <summary>
        /// Nullable, so an absent value can be told apart from false.
        /// </summary>
        public bool? HasFiles { get; set; }
        public int VersionType { get; set; }

        public string DisplayName { get; set; }

        public int FileId { get; set; }
        public string FileGuid { get; set; }
        public int FileVersion { get; set; }
        public string FileName { get; set; }
        public string FileExtension { get; set; }
        public string ExternalRepositoryName { get; set; }
        public string ExternalRepositoryObjectId { get; set; }
        public string ExternalRepositoryVersionId { get; set; }
        /// <summary>
        /// Untyped, so whatever JSON value arrives is kept as-is.
        /// </summary>
        public object ExternalRepositoryVersionSortKey { get; set; }
        public int CheckedInVersion { get; set; }
        public bool CheckedOut { get; set; }
        public string CheckedOutTo { get; set; }
        public bool CheckedOutToMe { get; set; }
        public bool NeedsCheckedIn { get; set; }

        /// <summary>
        /// True only when all five ints are -1 and all three external repository strings are null
        /// or empty. A new ObjectData holds 0 in its ints, so -1 must be set explicitly. File
        /// names, GUIDs and checkout members are not checked.
        /// </summary>
        public bool IsEmpty()
        {
            return Id == -1 &&
                   Type == -1 &&
                   Version == -1 &&
                   FileId == -1 &&
                   VersionType == -1 &&
                   string.IsNullOrEmpty(ExternalRepositoryVersionId) &&
                   string.IsNullOrEmpty(ExternalRepositoryObjectId) &&
                   string.IsNullOrEmpty(ExternalRepositoryName);
        }

        /// <summary>
        /// Copies only type, id, version and the external repository name and object id. FileId and
        /// VersionType stay 0 and the rest keep defaults, so the result never reports IsEmpty.
        /// </summary>
        public static ObjectData FromObjVer(ObjectVersion objectVersion)
        {
            var objVer = objectVersion.ObjVer;

            return new ObjectData
            {
                Type = objVer.Type,
                Id = objVer.ObjID.ID,
                Version = objVer.Version,
                ExternalRepositoryName = objVer.ExternalRepositoryName,
                ExternalRepositoryObjectId = objVer.ExternalRepositoryObjectID,
            };
        }
    }

    public class SearchContextData
    {
        public string SearchPath { get; set; }
        public string CurrentQuickSearchString { get; set; }
        public bool SearchWithinView { get; set; }
        public SearchConditionsData SearchConditions { get; set; }
        public string SearchConditionsStringDesktopOnly { get; set; }

        public class SearchConditionsData
        {
            /// <summary>
            /// ItemConverterType applies GrpcConverter to each element of the sequence, not to the
            /// sequence itself.
            /// </summary>
            [JsonProperty(PropertyName = "conditions", ItemConverterType = typeof(GrpcConverter<SearchCondition>))]
            public IEnumerable<SearchCondition> Conditions { get; set; }

            /// <summary>
            /// Raw JSON, like SearchData.
            /// </summary>
            [JsonProperty("facetFilter")]
            public object FacetFilter { get; set; }
        }
    }

    public class SelectedObjectContextData
    {
        public int ObjectCount { get; set; }

        public bool HasFiles { get; set; }

        public List<ObjectData> SelectedObjectInfo { get; set; }
    }

    public class SetMetadataData
    {
        public int PropertyId { get; set; }
        public string MetadataValue { get; set; }
        public string PromptHistoryId { get; set; }
    }

    public class SummarizeData
    {
        public string SummaryLength { get; set; }
        public string WritingStyle { get; set; }
        public string SummaryFormat { get; set; }
    }

    public class TranslateData
    {
        public string SourceText { get; set; }
        public string TargetLanguage { get; set; }
    }

    internal class VaultExtensionAnalyticsRequest
    {
        [JsonProperty("0")]
        public string Event { get; set; }
    }

    public class VaultExtensionChatRequest
    {
        [JsonProperty("0")]
        public ChatData RequestData { get; set; }
    }

    public class VaultExtensionGetConversationHistoryRequest
    {
        [JsonProperty("0")]
        public string LastSeenId { get; set; }
    }

    public class VaultExtensionIdRequest
    {
        [JsonProperty("0")]
        public string Id { get; set; }
    }

    public class VaultExtensionPagedIdRequest
    {
        [JsonProperty("0")]
        public string Id { get; set; }

        [JsonProperty("1")]
        public string LastSeenId { get; set; }
    }

    /// <summary>
    /// Three positional arguments: the prompt history id, the feedback flag and free text.
    /// </summary>
    public class VaultExtensionProvideFeedbackRequest
    {
        [JsonProperty("0")]
        public string PromptHistoryId { get; set; }

        [JsonProperty("1")]
        public bool Feedback { get; set; }

        [JsonProperty("2")]
        public string FeedbackText { get; set; }
    }

    /// <summary>
    /// Argument 0 is the target object, and argument 1 holds the property id and value to set.
    /// </summary>
    public class VaultExtensionSetMetadataRequest
    {
        [JsonProperty("0")]
        public ObjectData ObjectData { get; set; }
        [JsonProperty("1")]
        public SetMetadataData RequestData { get; set; }
    }

    internal class VaultExtensionDevModeGetFileInfoRequest
    {
        [JsonProperty("0")]
        public ObjectData ObjectData { get; set; }
    }

    /// <summary>
    /// Same pattern as the translate and set-metadata requests: argument 0 identifies the object,
    /// and argument 1 carries the operation's options.
    /// </summary>
    public class VaultExtensionSummarizeRequest
    {
        [JsonProperty("0")]
        public ObjectData ObjectData { get; set; }

        [JsonProperty("1")]
        public SummarizeData RequestData { get; set; }
    }

    public class VaultExtensionTranslateRequest
    {
        [JsonProperty("0")]
        public ObjectData ObjectData { get; set; }

        [JsonProperty("1")]
        public TranslateData RequestData { get; set; }
    }

    /// <summary>
    /// Argument 0 is the list of turns, and argument 1 is the new title.
    /// </summary>
    public class VaultExtensionUpdateConversationRequest
    {
        [JsonProperty("0")]
        public IEnumerable<ChatTurnData> ChatTurnData { get; set; }

        [JsonProperty("1")]
        public string NewConversationTitle { get; set; }
    }
}
