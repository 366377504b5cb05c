/*
 * Defines the rule settings that folder-rule requests and responses carry, plus a stored form that
 * adds a positive user number. Both types validate in their constructors: a subscription id that
 * is not a GUID, or a stored user number below one, is rejected at construction time. Constructor
 * chaining keeps the checks in one place, because every constructor ends in the four-argument
 * RuleDefinition constructor, which validates before assigning anything.
 */
using CyviRel.NewOutlook.VaultApplication.JsonTypes;
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;
using System.Web.Configuration;

namespace CyviRel.NewOutlook.VaultApplication.Data
{
    public class RuleDefinition : BaseRuleDefinition
    {
        [DataMember(IsRequired = true)]
        public string SubscriptionId { get; set; }

        [DataMember(IsRequired = false)]
        public string DelegatedCreatorUserId { get; set; }

        /// <summary>
        /// Fails before assigning any value, so a rejected call sets nothing. For example,
        /// "not-a-guid" or null throws an ArgumentException naming subscriptionId.
        /// </summary>
        public RuleDefinition(PropertyValue[] propertyValues, int emailClassId, bool saveAttachments, string subscriptionId)
        {
            if (!IsValidGuid(subscriptionId))
            {
                throw new ArgumentException("SubscriptionId must be a valid GUID.", nameof(subscriptionId));
            }

            PropertyValues = propertyValues;
            EmailClassId = emailClassId;
            SaveAttachments = saveAttachments;
            SubscriptionId = subscriptionId;
        }

        /// <summary>
        /// System.Text.Json builds instances through this constructor and matches its parameters to
        /// JSON properties by name. The GUID check runs in the chained constructor before the
        /// delegated creator is set.
        /// </summary>
        [System.Text.Json.Serialization.JsonConstructor]
        public RuleDefinition(PropertyValue[] propertyValues, int emailClassId, bool saveAttachments, string subscriptionId, string delegatedCreatorUserId)
            : this(propertyValues, emailClassId, saveAttachments, subscriptionId)
        {
            DelegatedCreatorUserId = delegatedCreatorUserId;
        }

        private static bool IsValidGuid(string subscriptionId)
        {
            // Guid.TryParse accepts the usual GUID formats, with or without hyphens or braces, and
            // returns false for null or empty input.
            return Guid.TryParse(subscriptionId, out _);
        }

    }

    public class StoredRuleDefinition : RuleDefinition
    {
        [DataMember(IsRequired = true)]
        public int MfilesUserId { get; set; }
        /// <summary>
        /// Copies only the four base settings, so the source's DelegatedCreatorUserId is not passed
        /// on. A null source throws as soon as its properties are read.
        /// </summary>
        public StoredRuleDefinition(RuleDefinition ruleDefinition, int mfilesUserId)
            : this(ruleDefinition.PropertyValues, ruleDefinition.EmailClassId, ruleDefinition.SaveAttachments, ruleDefinition.SubscriptionId, mfilesUserId)
        {
        }

        /// <summary>
        /// Both Newtonsoft.Json and System.Text.Json build stored rules through this constructor.
        /// The base checks run first, so a bad subscription id is reported before a bad user
        /// number.
        /// </summary>
        [JsonConstructor, System.Text.Json.Serialization.JsonConstructor]
        public StoredRuleDefinition(PropertyValue[] propertyValues, int emailClassId, bool saveAttachments, string subscriptionId, int mfilesUserId)
            : base(propertyValues, emailClassId, saveAttachments, subscriptionId)
        {
            // Zero and negative values are rejected: 0 throws, and 1 is the smallest value
            // accepted.
            if (mfilesUserId <= 0)
            {
                throw new ArgumentException("MfilesUserId must be greater than zero.", nameof(mfilesUserId));
            }

            MfilesUserId = mfilesUserId;
        }
    }
}
