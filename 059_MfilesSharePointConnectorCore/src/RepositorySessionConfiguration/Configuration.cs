/*
 * Defines the serialized settings of one SharePoint Online connection. It groups nested settings
 * objects for OAuth, the app principal, filtering, indexing and advanced options, plus hidden
 * batch sizes for sub-web and group-member queries. AddDeltaCrawlingCoolDown derives
 * ChangeCoolDown from the host's indexing refresh periods. GetDefaultConfiguration returns the
 * default configuration text from the project resources.
 */
using SolviVio.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Framework.ExternalRepositories;

namespace Mfiles.SharePoint.Connector.Core.RepositorySessionConfiguration
{
    [DataContract]
    public class Configuration
    {
        [DataMember(Name = "Location")]
        [JsonConfEditor(Label = "Location", HelpText = "The URL of the site on the SharePoint Online server. Important: You cannot change this value after it has been saved.", IsRequired = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public string Location { get; set; }

        [DataMember(Name = "Enable OAuth")]
        [JsonConfEditor(Label = "Use OAuth for User Authorization", HelpText = "If this is set to Yes, the connector uses OAuth for user authorization. Otherwise, credential-based authentication is used.", DefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public bool EnableOauth { get; set; }

        /// <summary>
        /// The setter is internal, so only code in this assembly can assign it after construction.
        /// </summary>
        [DataMember(Name = "enableLogging")]
        [JsonConfEditor(Label = "Enable Connector Logging", HelpText = "If this is set to Yes, connector logging is in use.", DefaultValue = false)]
        public bool EnableLogging { get; internal set; }

        /// <summary>
        /// Hidden in the editor unless its ShowWhen rule matches the sibling with key 'Enable
        /// OAuth' set to true, which is the serialized name of EnableOauth.
        /// </summary>
        [DataMember(Name = "OAuth Authorization")]
        [JsonConfEditor(Label = "OAuth Settings for User Authorization", HelpText = "The OAuth 2.0 settings for user authorization.", Hidden = true, ShowWhen = ".parent._children{ .key == 'Enable OAuth' && .value == true }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public UserAuthorizationSettings OAuthAuthorization { get; set; } = new UserAuthorizationSettings();

        /// <summary>
        /// Its ValidateConfiguration compares against the AppPrincipalSettings of the previous
        /// Configuration.
        /// </summary>
        [DataMember(Name = "appPrincipalSettings")]
        [JsonConfEditor(Label = "Application Authorization", HelpText = "The application authorization settings used by the connector for background operations. For example, indexing, permissions retrieval, and user group synchronization.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public ApplicationAuthorizationSettings AppPrincipalSettings { get; set; } = new ApplicationAuthorizationSettings();

        [DataMember(Name = "Content Filtering")]
        [JsonConfEditor(Label = "Content Filtering", HelpText = "Settings dealing with how content should be filtered.", DefaultValue = "Default values")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public Filtering Filtering { get; set; } = new Filtering();

        [DataMember(Name = "SharePoint Indexing")]
        [JsonConfEditor(Label = "SharePoint Indexing", HelpText = "Settings for SharePoint indexing.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public Indexing Indexing { get; set; } = new Indexing();

        [DataMember(Name = "Advanced Settings")]
        [JsonConfEditor(Label = "Advanced Settings", HelpText = "Advanced settings for the connector.", DefaultValue = "Default values")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public AdvancedSettings AdvancedSettings { get; set; } = new AdvancedSettings();

        /// <summary>
        /// Has no setter, so the list can be filled through this property but not replaced.
        /// </summary>
        [DataMember(Name = "knownSecurityGroups")]
        [JsonConfEditor(Label = "List of Known Security Groups", HelpText = "Security groups that are imported from SharePoint but cannot be found from Active Directory. These groups must be associated to either M-Files built-in groups or any other M-Files user group.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public List<SecurityGroup> KnownSecurityGroups { get; } = new List<SecurityGroup>();

        /// <summary>
        /// Not a data member, so it is not part of the saved configuration; it stays at one hour
        /// until AddDeltaCrawlingCoolDown recomputes it.
        /// </summary>
        public TimeSpan ChangeCoolDown { get; private set; } = TimeSpan.FromHours(1);

        /// <summary>
        /// Hidden from the editor, which enforces a minimum of 1.
        /// </summary>
        [DataMember(Name = "batchSizeForSubWebsQueries")]
        [JsonConfIntegerEditor(Hidden = true, DefaultValue = 6, Min = 1)]
        public int BatchSizeForSubWebsQueries { get; set; } = 6;

        [DataMember(Name = "tryUnlimitedBatchSizeForSubWebsQueries")]
        [JsonConfEditor(Hidden = true)]
        public bool TryUnlimitedBatchSizeForSubWebsQueries { get; set; } = true;

        [DataMember(Name = "batchSizeForSiteGroupGetMembersQueries")]
        [JsonConfIntegerEditor(Hidden = true, DefaultValue = 6, Min = 1)]
        public int BatchSizeForSiteGroupGetMembersQueries { get; set; } = 6;

        /// <summary>
        /// Takes the shorter of the file-data and metadata folder-crawler refresh periods, raised
        /// to at least 1. The result is used as hours, or as minutes when
        /// AdvancedSettings.EnableDebug is true. Example: periods 24 and 6 give 6 hours, or 6
        /// minutes in debug; periods 0 and 12 give 1 hour.
        /// </summary>
        public void AddDeltaCrawlingCoolDown(RepositoryConnectorConfiguration config)
        {
            SearchIndexOptions indexOptions = config.Declaration.SearchIndexOptions;

            int filedataRefreshPeriodInHours = indexOptions.FiledataIndexingOptions.FolderCrawlerOptions.RefreshPeriodInHours;
            int metadataRefreshPeriodInHours = indexOptions.MetadataIndexingOptions.FolderCrawlerOptions.RefreshPeriodInHours;

            int refreshPeriodInHours = Math.Min(filedataRefreshPeriodInHours, metadataRefreshPeriodInHours);
            refreshPeriodInHours = Math.Max(refreshPeriodInHours, 1);

            this.ChangeCoolDown = this.AdvancedSettings.EnableDebug ? TimeSpan.FromMinutes(refreshPeriodInHours) : TimeSpan.FromHours(refreshPeriodInHours);
        }

        public static string GetDefaultConfiguration()
        {
            try
            {
                return Properties.Resources.DefaultConfig;
            }
            catch (Exception e)
            {
                // Any failure reading the resource is rethrown as a plain Exception whose message
                // embeds the original exception text, since no InnerException is passed.
                throw new Exception($"M-Files SharePoint Online Connector: Could not load the default configuration. {e.ToString()}");
            }
        }
    }
}
