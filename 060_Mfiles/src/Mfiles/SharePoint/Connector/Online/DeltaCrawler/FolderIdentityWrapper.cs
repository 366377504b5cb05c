/*
 * Wraps a folder identity with an optional change location ID and the object data it came from.
 * Wrappers compare by folder identity only, so sets of nodes to crawl hold one entry per folder.
 */
using CyviRel.Extensibility.ExternalRepositories;
using System;

namespace Mfiles.SharePoint.Connector.Online.DeltaCrawler
{
    public class FolderIdentityWrapper
    {
        public FolderIdentity FolderIdentity { get; set; }

        public Guid? ChangeLocationId { get; set; }

        public ObjectVersionDataWrapper ObjectVersionDataWrapper { get; set; }
        
        public FolderIdentityWrapper(FolderIdentity folderIdentity, Guid? changeLocationId, 
            ObjectVersionDataWrapper objectVersionDataWrapper)
        {
            // Equals and GetHashCode both read FolderIdentity, so it cannot be null.
            if (folderIdentity == null)
            {
                throw new ArgumentNullException();
            }
            FolderIdentity = folderIdentity;
            ChangeLocationId = changeLocationId;
            ObjectVersionDataWrapper = objectVersionDataWrapper;
        }

        public FolderIdentityWrapper(FolderIdentity folderIdentity) : this(folderIdentity, null, null) { }

        /// <summary>
        /// ChangeLocationId and ObjectVersionDataWrapper take no part in equality, so
        /// HashSet.UnionWith keeps the first wrapper added for a folder.
        /// </summary>
        public override bool Equals(object obj)
        {
            return FolderIdentity.Equals(((FolderIdentityWrapper)obj).FolderIdentity);
        }

        public override int GetHashCode()
        {
            return FolderIdentity.GetHashCode();
        }
    }
}
