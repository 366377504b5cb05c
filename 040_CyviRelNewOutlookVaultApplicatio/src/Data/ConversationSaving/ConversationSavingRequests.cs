using System;
using System.Collections.Generic;
using CyviRel.NewOutlook.VaultApplication.JsonTypes;

namespace CyviRel.NewOutlook.VaultApplication.Data.ConversationSaving
{
    /// <summary>
    /// The rule a conversation is saved with.
    /// </summary>
    public class ConversationRuleDefinition : BaseRuleDefinition
    {
        public string ConversationId { get; set; }

        public string Subject { get; set; }
    }

    /// <summary>
    /// A conversation rule as stored for a user, with the saving progress.
    /// </summary>
    public class StoredConversationRuleDefinition : ConversationRuleDefinition
    {
        /// <summary>
        /// The time taken when no message has been seen yet.
        /// </summary>
        public const string DefaultDateTime = "0001-01-01T00:00:00.0000000Z";

        public int MfilesUserId { get; set; }

        public bool Disabled { get; set; }

        public string LastReceivedMessage { get; set; }

        public string LastSavedEmail { get; set; }

        public StoredConversationRuleDefinition()
        {
        }

        /// <summary>
        /// Copies only the listed rule fields. Disabled starts false and both progress fields start
        /// null. A field added to the rule types is lost here unless it is copied too.
        /// </summary>
        public StoredConversationRuleDefinition(ConversationRuleDefinition ruleDefinition, int mfilesUserId)
        {
            PropertyValues = ruleDefinition.PropertyValues;
            EmailClassId = ruleDefinition.EmailClassId;
            SaveAttachments = ruleDefinition.SaveAttachments;
            ConversationId = ruleDefinition.ConversationId;
            Subject = ruleDefinition.Subject;
            MfilesUserId = mfilesUserId;
        }
    }

    public class StartConversationSavingRequest
    {
        public string UserId { get; set; }

        public string ConversationGuid { get; set; }

        public ConversationRuleDefinition ConversationRuleDefinition { get; set; }
    }

    public class StartConversationSavingResponse
    {
        public bool Success { get; set; }
    }

    public class StopConversationSavingRequest
    {
        public string UserId { get; set; }

        public string ConversationGuid { get; set; }
    }

    public class StopConversationSavingResponse
    {
        public bool Success { get; set; }

        /// <summary>
        /// This class has no parameterless constructor, so it can only be created with an explicit
        /// result.
        /// </summary>
        public StopConversationSavingResponse(bool success)
        {
            Success = success;
        }
    }

    public class GetConversationSavingStatusRequest
    {
        public string ConversationGuid { get; set; }
    }

    public class GetConversationSavingStatusResponse
    {
        public bool SavingEnabled { get; set; }
    }

    public class GetExpiredUserConversationsRequest
    {
        public string UserId { get; set; }
    }

    public class GetExpiredUserConversationsResponse
    {
        public List<string> ExpiredConversations { get; set; }
    }
}
