/*
 * Maps every member of the Icons enum to a RepositoryIcon whose id is the member's name. Each icon
 * uses one of two resource images: the folder image for the three folder-like members, and a
 * shared image for the other five. The map is built once, when the class is first used. Every
 * caller then gets that same dictionary instance.
 */
using CyviRel.Extensibility.ExternalRepositories;
using Mfiles.SharePoint.Connector.Core.Properties;
using System.Collections.Generic;

namespace Mfiles.SharePoint.Connector.Core
{
    public static class IconManager
    {
        static Dictionary<Icons, RepositoryIcon> _iconDictionary = new Dictionary<Icons, RepositoryIcon>()
        {
            {Icons.ConnectorIcon, new RepositoryIcon(Icons.ConnectorIcon.ToString(),Resources.SharePointIcon) },
            {Icons.WebIcon, new RepositoryIcon(Icons.WebIcon.ToString(), Resources.SharePointIcon)},
            {Icons.FolderIcon, new RepositoryIcon(Icons.FolderIcon.ToString(), Resources.FolderIcon)},
            {Icons.ObjectIcon, new RepositoryIcon(Icons.ObjectIcon.ToString(),Resources.SharePointIcon) },
            {Icons.SPOnline, new RepositoryIcon(Icons.SPOnline.ToString(), Resources.SharePointIcon) },
            {Icons.File, new RepositoryIcon(Icons.File.ToString(), Resources.SharePointIcon) },
            {Icons.Folder, new RepositoryIcon(Icons.Folder.ToString(), Resources.FolderIcon) },
            {Icons.IconFolder, new RepositoryIcon(Icons.IconFolder.ToString(), Resources.FolderIcon) }
        };

        public static Dictionary<Icons, RepositoryIcon> IconDictionary
        { get { return _iconDictionary; } }

        /// <summary>
        /// A member added here without a matching dictionary entry makes the dictionary indexer
        /// throw KeyNotFoundException for it.
        /// </summary>
        public enum Icons
        {
            ConnectorIcon,
            FolderIcon,
            ObjectIcon,
            WebIcon,
            SPOnline,
            File,
            Folder,
            IconFolder
        }
    }
}
