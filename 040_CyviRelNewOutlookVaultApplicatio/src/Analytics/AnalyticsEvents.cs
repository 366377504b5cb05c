/*
 * Defines two fixed analytics event-name strings, one for emails saved by a folder rule and one
 * for emails saved through conversation saving.
 */
using SolviVio.Common;
using SolviVio.Configuration.Logging;

namespace CyviRel.NewOutlook.VaultApplication.Analytics
{
    public static class AnalyticsEvents
    {
        public static readonly string EmailSavedWithFolderRule = $"FOLDER_RULE-EMAIL_SAVED";

        public static readonly string EmailSavedWithConversationSaving = $"CONVERSATION_SAVING-EMAIL_SAVED";
    }
}
