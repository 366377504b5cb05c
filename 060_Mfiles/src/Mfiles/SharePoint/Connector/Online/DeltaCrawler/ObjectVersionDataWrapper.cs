/*
 * Pairs collected object version data with the change that produced it. It classifies the pair as
 * a web, list or folder role change and converts it into a folder node for crawling. Both parts
 * are required.
 */
using CyviRel.Extensibility.ExternalRepositories;
using System;

namespace Mfiles.SharePoint.Connector.Online.DeltaCrawler
{
    /// <summary>
    /// Acts as a wrapper for object version data collector and change collector. Contains metadata
    /// extracted from the raw collection output.
    /// </summary>
    public class ObjectVersionDataWrapper
    {
        public ObjectVersionData ObjectVersionData { get; set; }
        
        public IChange Change { get; set; }

        public bool IsWebRoleChange => Change is WebChange && Change.IsRoleAssignmentOrDefinitionChange;
        
        public bool IsListRoleChange => Change is ListChange && Change.IsRoleAssignmentOrDefinitionChange;

        /// <summary>
        /// Unlike the web and list checks, this is true for any folder object and does not look at
        /// the change kind.
        /// </summary>
        public bool IsFolderRoleChange => ObjectVersionData?.ObjectVersionInfo.IsFolder ?? false;

        public ObjectVersionDataWrapper(ObjectVersionData objectVersionData, IChange change)
        {
            if (objectVersionData == null || change == null)
            {
                throw new ArgumentNullException();
            }
            ObjectVersionData = objectVersionData;
            Change = change;
        }
        
        /// <summary>
        /// Checks run in order web, list, folder, and the first match sets the change location ID
        /// to the web ID, the list ID or Guid.Empty. Anything else gets an empty-string identity.
        /// </summary>
        public FolderIdentityWrapper ToFolderIdentityWrapper()
        {
            if (IsWebRoleChange)
            {
                return new FolderIdentityWrapper(new FolderIdentity(ObjectVersionData.Identity.Id), 
                    Change.WebId, 
                    this);
            }
            else if (IsListRoleChange)
            {
                return new FolderIdentityWrapper(new FolderIdentity(ObjectVersionData.Identity.Id), 
                    (Change as ListChange).ListId, 
                    this);
            }
            else if (IsFolderRoleChange)
            {
                return new FolderIdentityWrapper(new FolderIdentity(ObjectVersionData.Identity.Id), 
                    Guid.Empty, 
                    this);
            }
            else
            {
                return new FolderIdentityWrapper(new FolderIdentity(string.Empty), 
                    Guid.Empty,
                    this);
            }
        }
    }
}
