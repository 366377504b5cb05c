/*
 * Bundles what is known about one folder: its identity plus optional folder info, permissions and
 * matching object data. Construction requires an identity, given directly or taken from a
 * FolderInfo. IsValid checks that the optional parts agree with each other and with the identity.
 * CopyTo moves the optional parts onto another instance without touching its identity.
 */
using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Folder information and its related object information.
    /// </summary>
    [Serializable]
    public class FolderData
    {
        /// <summary>
        /// The underlying ID of the folder.
        /// </summary>
        public FolderIdentity Identity { get; }

        /// <summary>
        /// Folder information is optional; you may just add the folder's permissions and/or related object information in which case objects will contain a folder name.
        /// </summary>
        public FolderInfo FolderInfo { get; set; }

        public ObjectVersionData ObjectData { get; set; }

        public FolderPermissionsCollection  Permissions { get; set; }

        public FolderData(FolderIdentity identity)
        {
            if (identity == null)
                throw new ArgumentNullException( nameof(identity) );
            Identity = identity;
        }

        /// <summary>
        /// Identity is taken from folderInfo.Identity, so the identity check IsValid makes on
        /// FolderInfo holds at creation.
        /// </summary>
        public FolderData(FolderInfo folderInfo)
        {
            if(folderInfo == null)
                throw new ArgumentNullException( nameof(folderInfo) );
            Identity = folderInfo.Identity;
            FolderInfo = folderInfo;
        }

        /// <summary>
        /// The target keeps its own Identity; only the three optional parts are assigned, including
        /// any that are null.
        /// </summary>
        public void CopyTo( FolderData target )
        {
            target.FolderInfo = this.FolderInfo;
            target.Permissions = this.Permissions;
            target.ObjectData = this.ObjectData;
        }

        public bool IsValid()
        {
            if ( FolderInfo != null )
            {
                if ( !FolderInfo.IsValid() )
                    return false;
                if ( !( FolderInfo.Identity == Identity ) )
                    return false;
            }
            // Object data is checked only when folder info is also present, so object data alone
            // passes without checks.
            if ( ObjectData != null && FolderInfo != null )
            {
                if ( !ObjectData.IsValid() )
                    return false;
                // The folder info must declare an object representation before object data may
                // accompany it.
                if ( !FolderInfo.HasObjectRepresentation )
                    return false;
                if ( !CyviRel.Extensibility.ExternalRepositories.Identity.EqualityComparer.Equals( FolderInfo.Identity, ObjectData.Identity ) )
                    return false;
                if ( ObjectData.ObjectVersionInfo != null )
                {
                    // When version info exists, its Id must also equal the folder's Id.
                    if ( FolderInfo.Identity.Id != ObjectData.ObjectVersionInfo.Identity.Id )
                        return false;
                }
            }

            return true;
        }
    }
}
