using System.Runtime.Serialization;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Customizes the folder crawler behavior for a connection.
    /// </summary>
    /// <remarks>
    /// Allows adding entries to exclude from folder crawling.
    /// These can be custom-defined folders or folders autodetected by the connector.
    /// Folders in this list will not be crawled, and will not produce any notifications if they become modified.
    ///
    /// Example: Add Sharepoint folder "Forms" to the blacklist using the folder display ID.
    /// 
    ///     repositorySession.ConnectionFolderCrawlerOptions.FolderBlacklist.Add(folder => folder.DisplayId == "Forms");
    ///
    /// Blacklisted folders and their contained subfolders and objects will not produce add/modified notifications ever.
    /// Removed notifications will work if:
    ///
    /// 1. The folder browse mode is set to BrowseByProperty, and removal of the blacklisted folder is produced by the connector; or
    /// 2. The folder becomes added to a M-Files vault, and M-Files detects the remove (this can miss unless 1. also applies).
    ///
    /// </remarks>
    [DataContract]
    [System.Serializable]
    public class ConnectionFolderCrawlerOptions
    {
        /// <summary>
        /// Folders blacklisted from crawling.
        /// </summary>
        [DataMember]
        public FolderIdentityCollection FolderBlacklist 
        { 
            // The property is get-only and always initialized, so callers add entries to this one
            // collection and never replace it.
            get;
        } = new FolderIdentityCollection();
    }
}
