using System.Runtime.Serialization;

namespace CyviRel.NewOutlook.VaultApplication.Data.AutomaticFolderSaving
{
    /// <summary>
    /// Base Create Folder Rule Request 
    /// </summary>
    public abstract class BaseCreateFolderRuleRequest
    {
        /// <summary>
        /// The FolderDefinition
        /// </summary>
        [DataMember(IsRequired = true)]
        public FolderDefinition FolderDefinition { get; set; }
    }

    /// <summary>
    /// CreateFolderRuleWithSubscription request
    /// </summary>
    public class CreateFolderRuleWithSubscriptionRequest: BaseCreateFolderRuleRequest
    {
        /// <summary>
        /// RuleDefinition content
        /// </summary>
        [DataMember(IsRequired = true)]
        public BaseRuleDefinition RuleDefinition { get; set; }

        /// <summary>
        /// GraphAccessToken 
        /// </summary>
        [DataMember(IsRequired = true)]
        public string GraphAccessToken { get; set; }

        /// <summary>
        /// OwnerEmail (mFiles User) 
        /// </summary>
        [DataMember(IsRequired = false)]
        public string OwnerEmail { get; set; }
    }
}
