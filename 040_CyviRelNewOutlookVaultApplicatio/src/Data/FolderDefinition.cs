/*
 * Describes one mailbox folder by folder id, user id and optional path.
 */
using System;
using System.Runtime.Serialization;

namespace CyviRel.NewOutlook.VaultApplication.Data
{
    [DataContract]
    public class FolderDefinition
    {
        [DataMember(IsRequired = true)]
        public string FolderId { get; set; }

        [DataMember(IsRequired = true)]
        public string UserId { get; set; }

        /// <summary>
        /// Defaults to an empty string rather than null, so an omitted path reads as empty.
        /// </summary>
        [DataMember(IsRequired = false)]
        public string FolderPath { get; set; } = String.Empty;


    }
}
