using System;
using System.Runtime.Serialization;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using SolviVio.Configuration;

namespace CyviRel.Extensibility.Framework.ExternalRepositories
{
	/// <summary>
	/// Holds the metadata indexing options.
	/// This object is used for configuring the system.  Changes to this are not immediately
	/// applied to the system.
	/// </summary>
	[Serializable]
	[DataContract]
    [JsonConfEditor(UseNonPublicMembers = true)]
    // ReSharper disable once ClassNeverInstantiated.Local
    internal sealed class MetadataIndexingOptionsData : MetadataIndexingOptions
    {
        /// <summary>
        /// Determines if quick and/or intensive indexing is enabled.
        /// </summary>
        public override bool Enabled => EnabledData;

        /// <summary>
        /// Determines if quick and/or intensive indexing is enabled.
        /// </summary>
        [DataMember(Name = "enabled", IsRequired = false, Order = 1)]
        [JsonConfEditor(Label = "Enabled", DefaultValue = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        internal bool EnabledData { get; set; } = true;

        /// <summary>
        /// Determines options when indexing folders.
        /// </summary>
        public override FolderCrawlerOptions FolderCrawlerOptions => FolderCrawlerOptionsData;

        /// <summary>
        /// Determines options when indexing folders.
        /// </summary>
        [DataMember(Name = "folderCrawlerOptions", IsRequired = false, Order = 2)]
        [JsonConfEditor(Label = "Folder Indexing Options", HelpText = "Options for defining how often indexing is carried out and whether folders that are represented in M-Files as objects are indexed. These options apply only if the connector does not carry out indexing independently of M-Files.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        internal FolderCrawlerOptionsData FolderCrawlerOptionsData { get; set; } = new FolderCrawlerOptionsData();

        /// <summary>
        /// Determines whether M-Files Server is notified of changes to objects in the external repository during indexing, 
        /// allowing M-Files Server to 
        /// update managed objects with the changes.
        /// </summary>
        public override bool NotifyServerAboutChangesDuringIndexing => NotifyServerAboutChangesDuringIndexingData;

        /// <summary>
        /// Determines whether M-Files Server is notified of changes to objects in the external repository during indexing, 
        /// allowing M-Files Server to 
        /// update managed objects with the changes.
        /// </summary>
        [DataMember(Name = "notifyServerAboutChangesInIndexing", IsRequired = false, Order = 3)]
        [JsonConfEditor(Label = "Update Managed Objects with External Changes", HelpText = "If this is set to \"Yes\", indexing the external repository allows M-Files Server to update managed objects in the vault with any changes to their corresponding objects in the external repository. Otherwise, the changes are taken into account only after the corresponding M-Files objects have been accessed at least once.", DefaultValue = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        internal bool NotifyServerAboutChangesDuringIndexingData { get; set; } = true;
    }
}
