/*
 * Extends a rule definition with a rule identifier. The copying constructor takes the property
 * values, email class, attachment flag and subscription id from an existing definition and hands
 * them to the JSON constructor, so both construction paths go through the same check. The JSON
 * constructor passes null for the base constructor's last argument and accepts only a non-empty
 * rule id.
 */
using CyviRel.NewOutlook.VaultApplication.JsonTypes;
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace CyviRel.NewOutlook.VaultApplication.Data.AutomaticFolderSaving
{
    /// <summary>
    /// RuleDefinitionWithRuleId
    /// </summary>
    public class RuleDefinitionWithRuleId : RuleDefinition
    {
        /// <summary>
        /// RuleId
        /// </summary>
        [DataMember(IsRequired = false)]
        public string RuleId { get; set; }

        /// <summary>
        /// RuleDefinitionWithRuleId
        /// </summary>
        public RuleDefinitionWithRuleId(RuleDefinition ruleDefinition, string ruleId) : this(ruleDefinition.PropertyValues, ruleDefinition.EmailClassId, 
                                                                                             ruleDefinition.SaveAttachments, ruleDefinition.SubscriptionId, ruleId)
        {
        }

        /// <summary>
        /// RuleDefinition constructor
        /// </summary>
        /// <param name="propertyValues"></param>
        /// <param name="emailClassId"></param>
        /// <param name="saveAttachments"></param>
        /// <param name="subscriptionId"></param>
        /// <param name="ruleId"></param>
        /// <exception cref="ArgumentException"></exception>
        [JsonConstructor]
        public RuleDefinitionWithRuleId(PropertyValue[] propertyValues, int emailClassId, bool saveAttachments,
             string subscriptionId, string ruleId) : base(propertyValues, emailClassId, saveAttachments, subscriptionId, null)
        {
            // A null or empty id throws ArgumentException, so no instance is created without a
            // rule id. The base constructor has already run when this check happens.
            if (string.IsNullOrEmpty(ruleId))
            {
                throw new ArgumentException("MfilesUserId must be greater than zero.", nameof(ruleId));
            }

            // The id is stored only after it passes the check. The setter is public, though, so
            // later code can still replace it.
            this.RuleId = ruleId;
        }

    }
}
