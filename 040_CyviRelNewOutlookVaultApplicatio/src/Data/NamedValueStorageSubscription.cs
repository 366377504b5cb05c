/*
 * Records one subscription's folder, rule, user and client state secret, all as strings and all
 * marked as required.
 */
using System.Runtime.Serialization;

namespace CyviRel.NewOutlook.VaultApplication.Data
{
    public class NamedValueStorageSubscription
    {
        [DataMember(IsRequired = true)]
        public string FolderId { get; set; }

        /// <summary>
        /// Graph echoes a subscription's clientState value in every change notification it sends.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string ClientStateSecret { get; set; }

        [DataMember(IsRequired = true)]
        public string RuleId {  get; set; }

        [DataMember(IsRequired = true)]
        public string UserId { get; set; }


     
    }
}
