using System.Diagnostics.CodeAnalysis;

namespace CyviRel.Aino.Analytics
{
    /// <summary>
    /// Collection of different analytics events
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class AnalyticsEvents
    {
        /// <summary>
        /// User event for requesting response to a chat message
        /// </summary>
        public static readonly string UserRequestsResponse = "REQUESTS_RESPONSE";

        /// <summary>
        /// User event for requesting a summary of a file
        /// </summary>
        public static readonly string UserRequestsSummary = "REQUESTS_SUMMARY";

        /// <summary>
        /// User event for requesting a translation of a file
        /// </summary>
        public static readonly string UserRequestsTranslation = "REQUESTS_TRANSLATION";

        /// <summary>
        /// User event for saving metadata fields
        /// </summary>
        public static readonly string UserRequestsMetadataSave = "REQUESTS_METADATA_SAVE";

        /// <summary>
        /// User event for starting a new chat by clicking "Uusi chat"
        /// </summary>
        public static readonly string UserStartsNewChat = "STARTS_NEW_CHAT";

        /// <summary>
        /// User event for viewing the chat history pane by clicking the hamburger icon
        /// </summary>
        public static readonly string UserViewsChatHistory = "VIEWS_CHAT_HISTORY";

        /// <summary>
        /// User event for deleting a chat by clicking the trash icon
        /// </summary>
        public static readonly string UserDeletesChat = "DELETED_A_CHAT";

        /// <summary>
        /// User event for selecting a chat history item
        /// </summary>
        public static readonly string UserSelectedChatFromHist = "SELECTED_A_CHAT_FROM_HIST";

        /// <summary>
        /// User event for sharing feedback
        /// </summary>
        public static readonly string UserFeedback = "FEEDBACK";

        /// <summary>
        /// User event for clicking the reasoning button
        /// </summary>
        public static readonly string UserClicksReasoningButton = "CLICKS_REASONING_BUTTON";

        /// <summary>
        /// User event for clicking the follow-up questions button
        /// </summary>
        public static readonly string UserClicksFollowUpButton = "CLICKS_FOLLOWUP_BUTTON";
    }
}
