/*
 * Holds folder-visibility options and turns them into a set of folder names to hide.
 */
using SolviVio.Configuration;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Mfiles.SharePoint.Connector.Core.RepositorySessionConfiguration
{
    [DataContract]
    public class Filtering
    {
        [DataMember(Name = "Show Site Assets")]
        [JsonConfEditor(Label = "Show Site Assets", HelpText = "Set to true to be able to access the Site Assets folders through the connector.", DefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public bool ShowSiteAssets { get; set; } = false;

        [DataMember(Name = "Show Site Pages")]
        [JsonConfEditor(Label = "Show Site Pages", HelpText = "Set to true to be able to access the Site Pages folders through the connector.", DefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public bool ShowSitePages { get; set; } = false;

        /// <summary>
        /// Copied as given into the set built by CreateBlackList, with no trimming or case folding.
        /// </summary>
        [DataMember(Name = "Folders not to Show")]
        [JsonConfEditor(Label = "Folders not to Show", HelpText = "Add the names of folders that should not be accessible through the connector.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public string[] FoldersNotToShow { get; set; } = new string[0];

        /// <summary>
        /// Builds a new case-sensitive set from FoldersNotToShow and adds 'Site Pages' and 'Site
        /// Assets' unless their show flags are set; duplicates collapse. Example: ['Drafts', 'Site
        /// Pages'] with both flags false gives {Drafts, Site Pages, Site Assets}. A null
        /// FoldersNotToShow makes Array.ForEach throw.
        /// </summary>
        public HashSet<string> CreateBlackList()
        {
            var blacklist = new HashSet<string>();
            Array.ForEach(FoldersNotToShow, (f) => blacklist.Add(f));

            if (!ShowSitePages)
            {
                blacklist.Add("Site Pages");
            }
            if (!ShowSiteAssets)
            {
                blacklist.Add("Site Assets");
            }
            return blacklist;
        }
    }
}
