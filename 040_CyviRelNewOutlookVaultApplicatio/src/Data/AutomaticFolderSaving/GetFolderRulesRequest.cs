using System.Runtime.Serialization;

namespace CyviRel.NewOutlook.VaultApplication.Data.AutomaticFolderSaving
{
    /// <summary>
    /// Request for getting the folder rules of a user.
    /// </summary>
    public class GetFolderRulesRequest
    {
        /// <summary>
        /// The ID for the current MFiles user
        /// </summary>
        [DataMember(IsRequired = true)]
        public string UserId { get; set; }

        /// <summary>
        /// GraphAccessToken
        /// </summary>
        [DataMember(IsRequired = false)]
        public string GraphAccessToken { get; set; }

        /// <summary>
        /// OwnerEmail
        /// </summary>
        [DataMember(IsRequired = false)]
        public string OwnerEmail { get; set; }
    }
}
