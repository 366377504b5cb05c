/*
 * Defines the serializable settings for an external repository connection: debug and logging
 * options, folder crawling, ACLs, user association and three kinds of indexing settings. Each
 * class pairs an internal property with a public read-only override of its base-class member. The
 * internal property carries a DataMember key for serialization, JsonConfEditor metadata for the
 * configuration editor and a Security level for who may change it. The override simply returns
 * that property, so code that receives the base types reads whatever the editor or serializer
 * stored. Nested option objects are built by initializers or constructors so that a freshly
 * created instance exposes non-null children.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Web;
using System.Xml.Serialization;
using SolviVio.Configuration;
using CyviRel.Extensibility.ExternalRepositories;

using LoginGroupAssociationData = CyviRel.Extensibility.ExternalRepositories.LoginGroupAssociation;
using NamedAclUsageData = CyviRel.Extensibility.ExternalRepositories.NamedAclUsage;
namespace CyviRel.Extensibility.Framework.ExternalRepositories
{
	/// <summary>
	/// Connection-specific debug options.
	/// </summary>
	[Serializable]
	[DataContract]
	[JsonConfEditor(UseNonPublicMembers = true)]
	internal sealed class DebugOptionsDeclarationData : DebugOptionsDeclaration
	{
		/// <inheritdoc />
		public override bool TrackFiles => this.TrackFilesData;
		/// <summary>
		/// Synchronisation information for file tracking.
		/// </summary>
		[DataMember(Name = "trackFiles", Order = 1)]
		[JsonConfEditor(Label = "Track Files", DefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
		internal bool TrackFilesData { get; set; } = false;

		/// <inheritdoc />
		public override bool FastFolderCrawlerRefresh => this.FastFolderCrawlerRefreshData;
		/// <summary>
		/// "Fast" refresh mode for the folder crawler.
		/// </summary>
		[DataMember(Name = "fastFolderCrawlerRefresh", Order = 2)]
		[JsonConfEditor(Label = "Fast Folder Crawler Refresh", DefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
		internal bool FastFolderCrawlerRefreshData { get; set; } = false;

		/// <inheritdoc />
		public override bool ShowErrorsInsteadOfIncompleteMetadata => this.ShowErrorsInsteadOfIncompleteMetadataData;
		/// <summary>
		/// If errors, such as problems retrieving object versions, occur, their details are shown instead of
		/// incomplete metadata about the object.
		/// </summary>
		[DataMember(Name = "showErrorsInsteadOfIncompleteMetadata", Order = 3)]
		[JsonConfEditor(Label = "Show Errors Instead of Incomplete Metadata", DefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
		internal bool ShowErrorsInsteadOfIncompleteMetadataData { get; set; } = false;

		/// <inheritdoc />
		public override bool ReportMissingPermissionsWhenRetrievingFolderContents => this.ReportMissingPermissionsWhenRetrievingFolderContentsData;
		/// <summary>
		/// If permission requirements would pre-populate permissions and it fails, an event is logged into the event
		/// log (in "Repository" category).
		/// </summary>
		[DataMember(Name = "reportMissingPermissionsWhenRetrievingFolderContents", Order = 4)]
		[JsonConfEditor(Label = "Report Missing Permissions to the Event Log when Retrieving Folder Contents", DefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
		internal bool ReportMissingPermissionsWhenRetrievingFolderContentsData { get; set; } = false;

		/// <inheritdoc />
		public override bool TreatAllErrorsAsGeneric => this.TreatAllErrorsAsGenericData;
		/// <summary>
		/// Treat VAF-generated exceptions also as "generic" exceptions.
		/// </summary>
		[DataMember(Name = "treatAllErrorsAsGeneric", Order = 5)]
		[JsonConfEditor(Label = "Treat All Errors as \"Generic\"", DefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
		internal bool TreatAllErrorsAsGenericData { get; set; } = false;

        /// <inheritdoc />
        public override ResponsivenessCheckOptions ResponsivenessCheck => this.ResponsivenessCheckData;
		/// <summary>
		/// Enable responsiveness checks.
		/// </summary>
		[DataMember(Name = "responsivenessCheck", Order = 6)]
		[JsonConfEditor(
			Label = "Responsiveness Check",
			HelpText = "If the connection becomes unresponsive M-Files may temporarily disable the connection. These options control how this check is executed and how M-Files recovers the connection if it was temporarily disabled."
		)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
		internal ResponsivenessCheckOptionsData ResponsivenessCheckData { get; set; }

        /// <inheritdoc />
        public override LoggingOptions LoggingOptions => this.LoggingOptionsData;
		/// <summary>
		/// The options specifying the level of logging.
		/// </summary>
		[DataMember(Name = "logging", Order = 7)]
		[JsonConfEditor(Label = "Logging Support")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
		internal LoggingOptionsData LoggingOptionsData { get; set; }

        /// <summary>
        /// Initialises a new instance of the <see cref="DebugOptionsDeclarationData"/> class.
        /// </summary>
        internal DebugOptionsDeclarationData()
        {
            // ResponsivenessCheckData has no initializer, so without this line a newly created
            // instance would return null from ResponsivenessCheck until something assigned it.
            this.ResponsivenessCheckData = new ResponsivenessCheckOptionsData();
            // The property is declared as the concrete LoggingOptionsData type, which is what the
            // editor and serializer see.
            this.LoggingOptionsData = new LoggingOptionsData();
        }
    }

	/// <summary>
	/// Configuration options for log files.
	/// </summary>
	[Serializable]
	[DataContract]
	[JsonConfEditor(UseNonPublicMembers = true)]
	public sealed class LoggingOptionsData : LoggingOptions
    {
        /// <inheritdoc />
        public override bool Enabled => this.EnabledData;
        /// <summary>
		/// Whether the logging is enabled.
		/// </summary>
		[DataMember(Name = "enabled", Order = 1)]
        [JsonConfEditor(Label = "Enabled", DefaultValue = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        internal bool EnabledData { get; set; } = true;

        /// <inheritdoc />
        public override ErrorReportingLevel LoggingLevel => this.LoggingLevelData;
        /// <summary>
        /// The level of logging.
        /// </summary>
        [DataMember(Name = "verbosityLevel", Order = 2)]
        [JsonConfEditor(Label = "Verbosity Level", DefaultValue = ErrorReportingLevel.Debug)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        internal ErrorReportingLevel LoggingLevelData { get; set; } = ErrorReportingLevel.Debug;

        /// <inheritdoc />
        public override LoggingSensitivityLevel SensitivityLevel => this.SensitivityLevelData;
        /// <summary>
        /// The sensitivity level of sensitive information related to the logging.
        /// </summary>
        [DataMember(Name = "sensitivityLevel", Order = 3)]
        [JsonConfEditor(Label = "Sensitivity Level", DefaultValue = LoggingSensitivityLevel.Low)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        internal LoggingSensitivityLevel SensitivityLevelData { get; set; } = LoggingSensitivityLevel.Low;
    }

    /// <summary>
    /// The configuration options for the connection-specific folder crawler.
    /// </summary>
    [Serializable]
    [DataContract]
    [JsonConfEditor(UseNonPublicMembers = true)]
    internal sealed class FolderCrawlerOptionsData : FolderCrawlerOptions
    {
        /// <summary>
        /// The two defaults (23 &lt; 71) satisfy the rule in the editor help text that the refresh
        /// interval stays below the new-object check interval. The properties accept any int, so
        /// keep that ordering when changing either default.
        /// </summary>
        internal const int DefaultRefreshPeriodInHours = 23;
        /// <summary>
        /// Also used as the editor DefaultValue below, so the initializer and the editor default
        /// stay in step through this one constant.
        /// </summary>
        internal const int DefaultNewObjectCheckInHours = 71;

        /// <summary>
        /// Refresh period.
        /// </summary>
        [DataMember(Name = "refreshPeriodInHours", IsRequired = false)]
		[JsonConfEditor(
            Label = "Refresh Interval in Hours",
            HelpText = "Defines how often the objects in the external repository are scanned for changes. The version information of only the objects that have been modified after the last refresh operation is sent to the indexer service. The value must be lower than that of \"Interval for Checking New Objects in Hours\".",
            DefaultValue = FolderCrawlerOptionsData.DefaultRefreshPeriodInHours
        )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        internal int RefreshPeriodInHoursData { get; set; } = FolderCrawlerOptionsData.DefaultRefreshPeriodInHours;
        /// <summary>
        /// Returns the stored value as-is; with the defaults, changed objects are rescanned every
        /// 23 hours.
        /// </summary>
        public override int RefreshPeriodInHours => this.RefreshPeriodInHoursData;

		/// <summary>
		/// Gets the new-object-check period in hours.
		/// </summary>
		[DataMember(Name = "newObjectCheckPeriodInHours", IsRequired = false)]
		[JsonConfEditor(
			Label = "Interval for Checking New Objects in Hours",
			HelpText = "Defines how often the objects in the external repository are scanned for changes. The version information of all the objects in the external repository is sent to the indexer service. The value must be higher than that of \"Refresh Interval in Hours\".",
			DefaultValue = FolderCrawlerOptionsData.DefaultNewObjectCheckInHours
		)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
		internal int NewObjectCheckPeriodInHoursData { get; set; } = FolderCrawlerOptionsData.DefaultNewObjectCheckInHours;
		/// <summary>
		/// With the defaults, a full scan of all objects runs every 71 hours, against 23 for the
		/// refresh of modified objects.
		/// </summary>
		public override int NewObjectCheckPeriodInHours => this.NewObjectCheckPeriodInHoursData;

        /// <summary>
        /// Getter for <see cref="IndexObjectDataAssociatedWithFolders" />.
        /// </summary>
        [DataMember(Name = "indexObjectDataAssociatedWithFolders", IsRequired = false)]
		[JsonConfEditor(
            Label = "Index Folder Object Data Associated with External Folders",
            HelpText = "Defines whether external repository folders represented in M-Files as objects are indexed.",
            DefaultValue = true
        )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
		internal bool IndexObjectDataAssociatedWithFoldersData { get; set; } = true;
        /// <summary>
        /// Defaults to true through the initializer, which matches the editor DefaultValue.
        /// </summary>
        public override bool IndexObjectDataAssociatedWithFolders => this.IndexObjectDataAssociatedWithFoldersData;
    }

	/// <summary>
	/// The configuration options for the connection-specific ACLs.
	/// </summary>
	[Serializable]
	[DataContract]
	[JsonConfEditor(UseNonPublicMembers = true)]
	internal sealed class AclOptionsData : AclOptions
	{
        /// <summary>
        /// Member Order sets the position in serialized output, not declaration order, so this
        /// class writes naclUsage (3), nacl (4) and independentAclForManagedObjects (5) between
        /// enforceAcls (2) and enforceAclsForFolderContents (6).
        /// </summary>
        [DataMember(Name = "enforceAcls", Order = 2)]
        [JsonConfEditor(Label = "Enforce ACLs", DefaultValue = true, Hidden = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        internal bool EnforceAclsData { get; set; } = true;
        /// <summary>
        /// Hidden in the editor, so the value normally stays at the initializer's true unless
        /// stored configuration sets it.
        /// </summary>
        public override bool EnforceAcls => this.EnforceAclsData;

        /// <summary>
        /// Also hidden and defaulting to true, like enforceAcls, but it is a separate key that can
        /// be stored independently.
        /// </summary>
        [DataMember(Name = "enforceAclsForFolderContents", Order = 6)]
        [JsonConfEditor(Label = "Enforce ACLs for Contents when Navigating to a Folder", DefaultValue = true, Hidden = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        internal bool EnforceAclsForFolderContentsData { get; set; } = true;
        /// <summary>
        /// Returns the stored flag unchanged; this class does not combine it with EnforceAcls.
        /// </summary>
        public override bool EnforceAclsForFolderContents => this.EnforceAclsForFolderContentsData;

        /// <summary>
        /// There is no initializer, so until a value is assigned the property holds the enum's zero
        /// value. DefaultValue only sets what the editor proposes.
        /// </summary>
        [DataMember(Name = "naclUsage", Order = 3)]
        [JsonConfEditor(
            Label = "Use M-Files NACL",
            HelpText = "Specifies whether an M-Files-specific named access control list is applied to the objects in the external repository.\n\n"
                + "Never: The M-Files NACL is not applied.\n\n"
                + "As fallback: The M-Files NACL is applied if the connector is not able to provide any ACL for an object.\n\n"
                + "Always: The M-Files NACL is always applied.",
            DefaultValue = NamedAclUsageData.Never)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        internal NamedAclUsageData NamedAclUsageData { get; set; }
        /// <summary>
        /// The internal property's type is the alias of the same enum that the override returns, so
        /// no conversion takes place.
        /// </summary>
        public override NamedAclUsage NamedAclUsage => this.NamedAclUsageData;

        /// <summary>
        /// The ShowWhen expression hides this picker when the sibling naclUsage is either the name
        /// 'Never' or the number 0, covering both forms the editor value may take.
        /// </summary>
        [DataMember(Name = "nacl", Order = 4)]
        [JsonConfEditor(
            Label = "M-Files NACL",
            HelpText = "The named access control list (NACL) that you want to apply to external objects obtained via this connection. External repositories do not support NACLs containing pseudo-users.",
            ShowWhen = ".parent._children{.key == 'naclUsage' && .value != 'Never' && .value != 0 }"
            )]
        [MFNamedACL(Required = false, AllowEmpty = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        internal MFIdentifier NamedAclData { get; set; }
        /// <summary>
        /// Yields null when the identifier is null or unresolved, otherwise its numeric ID. For
        /// example, an identifier that resolved to 5 gives 5, and one whose alias was not found in
        /// the vault gives null.
        /// </summary>
        public override int? NamedAclId => MFIdentifier.IsNullOrUnresolved(this.NamedAclData) ? null : (int?)this.NamedAclData.ID;

        /// <summary>
        /// Hidden with a default of false, so it takes effect only when stored configuration sets
        /// it.
        /// </summary>
        [DataMember(Name = "independentAclForManagedObjects", Order = 5)]
        [JsonConfEditor(
            Label = "Enforce ACLs for Contents when Navigating to a Folder",
            HelpText = "Enables M-Files to have independent permissions for managed objects, regardless the repository objects have separate permissions for the objects.",
            DefaultValue = false,
            Hidden = true
        )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        internal bool IndependentAclForManagedObjectsData { get; set; } = false;
        /// <summary>
        /// Returns the stored flag directly.
        /// </summary>
        public override bool IndependentAclForManagedObjects => this.IndependentAclForManagedObjectsData;
    }

    /// <summary>
    /// The configuration options for associating users and user groups.
    /// </summary>
    [Serializable]
    [DataContract]
    [JsonConfEditor(UseNonPublicMembers = true)]
    internal sealed class AssociationOptionsData : AssociationOptions
    {
        /// <summary>
        /// The serialized key is propertyBasedAssociationProperties, not a name derived from the
        /// property. Renaming the C# property keeps stored settings readable, but changing Name
        /// does not.
        /// </summary>
        [DataMember(Name = "propertyBasedAssociationProperties", Order = 1)]
        [JsonConfEditor(Label = "Association Methods", ChildName = "Method")]
        internal List<UserAssociationMethodData> AssociationMethodsData { get; set; } = new List<UserAssociationMethodData>();
        /// <summary>
        /// Each read allocates a new list copy typed as the base element type. Callers can modify
        /// the result without changing the stored methods, and repeated reads cost one allocation
        /// each.
        /// </summary>
        public override IEnumerable<UserAssociationMethod> AssociationMethods => new List<UserAssociationMethod>(this.AssociationMethodsData);

        /// <summary>
        /// The key loginBasedUserAssociation differs from the property name. Defaults to true.
        /// </summary>
        [DataMember(Name = "loginBasedUserAssociation", Order = 2)]
        [JsonConfEditor(Label = "User Association during Login", DefaultValue = true)]
        internal bool LoginUserAssociationData { get; set; } = true;
        /// <summary>
        /// Returns the stored login-time association flag.
        /// </summary>
        public override bool LoginUserAssociation => this.LoginUserAssociationData;

        /// <summary>
        /// There is no initializer, so before assignment this holds the enum's zero value.
        /// Automatic is only the editor's proposed default.
        /// </summary>
        [DataMember(Name = "loginBasedGroupAssociation", Order = 3)]
        [JsonConfEditor(Label = "User Association with User Groups during Login", DefaultValue = LoginGroupAssociationData.Automatic)]
        internal LoginGroupAssociationData LoginGroupAssociationData { get; set; }
        /// <summary>
        /// The internal value and the override share one enum through the alias, so the getter
        /// passes it through unchanged.
        /// </summary>
        public override LoginGroupAssociation LoginGroupAssociation => this.LoginGroupAssociationData;

        /// <summary>
        /// The key is replicateUserGroups, while the C# names say GroupReplication. Keep the Name
        /// when renaming.
        /// </summary>
        [DataMember(Name = "replicateUserGroups", Order = 4)]
        [JsonConfEditor(Label = "Replicate All User Groups", DefaultValue = true)]
        internal bool GroupReplicationData { get; set; } = true;
        /// <summary>
        /// Returns whether all user groups are replicated. Defaults to true.
        /// </summary>
        public override bool GroupReplication => this.GroupReplicationData;
    }

    /// <summary>
    /// Connection settings for combined indexing.
    /// </summary>
    [Serializable]
    [DataContract]
    [JsonConfEditor(UseNonPublicMembers = true)]
    public sealed class CombinedIndexingOptionsData : CombinedIndexingOptions
    {
        /// <summary>
        /// Three members share Order 1. Members with the same Order are serialized in alphabetical
        /// order of their names, so enabled, folderCrawlerOptions and
        /// notifyServerAboutChangesInIndexing come before parallelIndexing (2).
        /// </summary>
        [DataMember(Name = "enabled", IsRequired = false, Order = 1)]
        [JsonConfEditor(Label = "Enabled", DefaultValue = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        internal bool EnabledData { get; set; } = true;
        /// <summary>
        /// Combined indexing is on by default through the initializer.
        /// </summary>
        public override bool Enabled => this.EnabledData;

        /// <summary>
        /// Every CombinedIndexingOptionsData creates its own FolderCrawlerOptionsData, so crawler
        /// settings are never shared with the separately held copy in the FILEDATA options.
        /// </summary>
        [DataMember(Name = "folderCrawlerOptions", IsRequired = false, Order = 1)]
        [JsonConfEditor(
            Label = "Folder Indexing Options",
            HelpText = "Options for defining how often indexing is carried out and whether folders that are represented in M-Files as objects are indexed. These options apply only if the connector does not carry out indexing independently of M-Files."
        )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        internal FolderCrawlerOptionsData FolderCrawlerOptionsData { get; set; } = new FolderCrawlerOptionsData();
        /// <summary>
        /// Exposes the nested crawler options through their base type, so readers get the
        /// 23/71-hour defaults unless they are overridden.
        /// </summary>
        public override FolderCrawlerOptions FolderCrawlerOptions => this.FolderCrawlerOptionsData;

        /// <inheritdoc cref="NotifyServerAboutChangesDuringIndexing" />
        [DataMember(Name = "notifyServerAboutChangesInIndexing", IsRequired = false, Order = 1)]
        [JsonConfEditor(Label = "Update Managed Objects with External Changes", HelpText = "If this is set to \"Yes\", indexing the external repository allows M-Files Server to update managed objects in the vault with any changes to their corresponding objects in the external repository. Otherwise, the changes are taken into account only after the corresponding M-Files objects have been accessed at least once.", DefaultValue = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        internal bool NotifyServerAboutChangesDuringIndexingData { get; set; } = true;
        /// <summary>
        /// Defaults to true here, while the same key in the FILEDATA options defaults to false.
        /// </summary>
        public override bool NotifyServerAboutChangesDuringIndexing => this.NotifyServerAboutChangesDuringIndexingData;

        /// <inheritdoc cref="ParallelIndexing" />
        [DataMember(Name = "parallelIndexing", IsRequired = false, Order = 2)]
        [JsonConfEditor(Label = "Parallel Indexing")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        internal ParallelIndexingOptionsData ParallelIndexingData { get; set; } = new ParallelIndexingOptionsData();
        /// <summary>
        /// The nested parallel indexing settings can be changed at vault-admin level, while the
        /// other members here require system admin.
        /// </summary>
        public override ParallelIndexingOptions ParallelIndexing => this.ParallelIndexingData;
    }

    /// <summary>
    /// Connection settings for indexing via FILEDATA search engine.
    /// </summary>
    [Serializable]
    [DataContract]
    [JsonConfEditor(UseNonPublicMembers = true)]
    internal sealed class FiledataIndexingOptionsData : FiledataIndexingOptions
    {
        /// <summary>
        /// Uses the same keys as the combined indexing options, but here Order runs 1, 2, 3, so the
        /// position follows Order rather than names.
        /// </summary>
        [DataMember(Name = "enabled", IsRequired = false, Order = 1)]
        [JsonConfEditor(Label = "Enabled", DefaultValue = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        internal bool EnabledData { get; set; } = true;
        /// <summary>
        /// FILEDATA indexing is enabled by default.
        /// </summary>
        public override bool Enabled => this.EnabledData;

        /// <summary>
        /// Created per instance, like the combined options' crawler settings, so edits here don't
        /// affect the other indexing mode.
        /// </summary>
        [DataMember(Name = "folderCrawlerOptions", IsRequired = false, Order = 2)]
        [JsonConfEditor(
            Label = "Folder Indexing Options",
            HelpText = "Options for defining how often indexing is carried out and whether folders that are represented in M-Files as objects are indexed. These options apply only if the connector does not carry out indexing independently of M-Files."
        )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        internal FolderCrawlerOptionsData FolderCrawlerOptionsData { get; set; } = new FolderCrawlerOptionsData();
        /// <summary>
        /// Returns the nested crawler options as their base type.
        /// </summary>
        public override FolderCrawlerOptions FolderCrawlerOptions => this.FolderCrawlerOptionsData;

        /// <inheritdoc cref="NotifyServerAboutChangesDuringIndexing" />
        [DataMember(Name = "notifyServerAboutChangesInIndexing", IsRequired = false, Order = 3)]
        [JsonConfEditor(Label = "Update Managed Objects with External Changes", HelpText = "If this is set to \"Yes\", indexing the external repository allows M-Files Server to update managed objects in the vault with any changes to their corresponding objects in the external repository. Otherwise, the changes are taken into account only after the corresponding M-Files objects have been accessed at least once.", DefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        internal bool NotifyServerAboutChangesDuringIndexingData { get; set; }
        /// <summary>
        /// The property has no initializer, so it defaults to false, which matches the editor
        /// DefaultValue of false.
        /// </summary>
        public override bool NotifyServerAboutChangesDuringIndexing => this.NotifyServerAboutChangesDuringIndexingData;
    }

    /// <summary>
    /// Connection settings for indexing via IDOL search engine.
    /// </summary>
    [Serializable]
    [DataContract]
    [JsonConfEditor(UseNonPublicMembers = true)]
    public sealed class IdolOptionsData : IdolOptions
    {
        /// <summary>
        /// All members of this class use Order 1, so serialization orders them alphabetically by
        /// key. There is no initializer, so the version holds the enum's zero value until set,
        /// whatever the editor default.
        /// </summary>
        [DataMember(Name = "idolVersion", IsRequired = false, Order = 1)]
        [JsonConfEditor(Label = "IDOL Server Version", DefaultValue = IdolVersion.V10)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        internal IdolVersion VersionData { get; set; }
        /// <summary>
        /// Also drives the ShowWhen conditions below, which choose which distributed ACI port
        /// fields the editor shows.
        /// </summary>
        public override IdolVersion Version => this.VersionData;

        /// <summary>
        /// Both the initializer and the editor default are "localhost".
        /// </summary>
        [DataMember(Name = "hostname", IsRequired = false, Order = 1)]
        [JsonConfEditor(Label = "IDOL Server Hostname", DefaultValue = "localhost")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        internal string HostnameData { get; set; } = "localhost";
        /// <summary>
        /// Returned exactly as stored, with no trimming or validation here.
        /// </summary>
        public override string Hostname => this.HostnameData;

        /// <summary>
        /// Initialised to null, and the help text describes null as using the connection ID for the
        /// index name.
        /// </summary>
        [DataMember(Name = "indexNameOverride", IsRequired = false, Order = 1)]
        [JsonConfEditor(
            Label = "Index Name",
            HelpText = "The name of the index on the IDOL server. If no value is set, the connection ID is used as the name of the index."
        )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        internal string IndexNameOverrideData { get; set; } = null;
        /// <summary>
        /// Can return null; readers must handle the unset case.
        /// </summary>
        public override string IndexNameOverride => this.IndexNameOverrideData;

        /// <summary>
        /// The ushort type limits ports to 0–65535, so out-of-range values cannot be stored here.
        /// </summary>
        [DataMember(Name = "serverIndexingPort", IsRequired = false, Order = 1)]
        [JsonConfEditor(Label = "Server Indexing Port", HelpText = "The indexing port that the IDOL server listens to.", DefaultValue = 9001)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        internal ushort ServerIndexingPortData { get; set; } = 9001;
        /// <summary>
        /// Defaults to 9001, one above the ACI port default of 9000.
        /// </summary>
        public override ushort ServerIndexingPort => this.ServerIndexingPortData;

        /// <summary>
        /// Defaults to 9000.
        /// </summary>
        [DataMember(Name = "serverAciPort", IsRequired = false, Order = 1)]
        [JsonConfEditor(Label = "Server ACI Port", HelpText = "The ACI port that the IDOL server listens to.", DefaultValue = 9000)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        internal ushort ServerAciPortData { get; set; } = 9000;
        /// <summary>
        /// Returns the stored ACI port.
        /// </summary>
        public override ushort ServerAciPort => this.ServerAciPortData;

        /// <summary>
        /// Defaults to 19001, one above the distributed ACI default of 19000.
        /// </summary>
        [DataMember(Name = "distributedIndexingPort", IsRequired = false, Order = 1)]
        [JsonConfEditor(Label = "Distributed Indexing Port", HelpText = "The indexing port of the Distributed Action Handler (DAH) server.", DefaultValue = 19001)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        internal ushort DistributedIndexingPortData { get; set; } = 19001;
        /// <summary>
        /// Returns the stored distributed indexing port.
        /// </summary>
        public override ushort DistributedIndexingPort => this.DistributedIndexingPortData;

        /// <summary>
        /// Shown only when idolVersion is 'V10'. For any other non-zero version the editor instead
        /// shows the separate DAH and DIH ports below.
        /// </summary>
        [DataMember(Name = "distributedAciPort", IsRequired = false, Order = 1)]
        [JsonConfEditor(Label = "Distributed ACI Port", HelpText = "The ACI port of the Distributed Action Handler (DAH) server.", DefaultValue = 19000, ShowWhen = ".parent._children{.key == 'idolVersion' && .value == 'V10' && .value != 0 }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        internal ushort DistributedAciPortData { get; set; } = 19000;
        /// <summary>
        /// Returns its value even when the editor hides the field, so a value stored earlier stays
        /// readable.
        /// </summary>
        public override ushort DistributedAciPort => this.DistributedAciPortData;

        /// <summary>
        /// This field and distributedAciPort share the default 19000 but are separate keys, so
        /// switching versions in the editor does not copy values between them.
        /// </summary>
        [DataMember(Name = "distributedAciPortForDah", IsRequired = false, Order = 1)]
        [JsonConfEditor(Label = "Distributed ACI Port for DAH", HelpText = "The ACI port of the Distributed Action Handler (DAH) server.", DefaultValue = 19000, ShowWhen = ".parent._children{.key == 'idolVersion' && .value != 'V10' && .value != 0 }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        internal ushort DistributedAciPortForDahData { get; set; } = 19000;
        /// <summary>
        /// Returns the stored DAH port.
        /// </summary>
        public override ushort DistributedAciPortForDah => this.DistributedAciPortForDahData;

        /// <summary>
        /// Shown under the same version condition as the DAH port. Its default of 19100 keeps it
        /// apart from the DAH default of 19000.
        /// </summary>
        [DataMember(Name = "distributedAciPortForDih", IsRequired = false, Order = 1)]
        [JsonConfEditor(Label = "Distributed ACI Port for DIH", HelpText = "The ACI port of the Distributed Index Handler (DIH) server.", DefaultValue = 19100, ShowWhen = ".parent._children{.key == 'idolVersion' && .value != 'V10' && .value != 0 }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        internal ushort DistributedAciPortForDihData { get; set; } = 19100;
        /// <summary>
        /// Returns the stored DIH port.
        /// </summary>
        public override ushort DistributedAciPortForDih => this.DistributedAciPortForDihData;

        /// <summary>
        /// Unlike the other members of this class, this one requires system admin rather than vault
        /// admin to change. It is created per instance so that it is never null after construction.
        /// </summary>
        [DataMember(Name = "supplementaryOptions", IsRequired = false, Order = 1)]
        [JsonConfEditor(Label = "Additional IDOL Settings", HelpText = "Additional options for IDOL, such as size limits for the indexed content.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        internal SupplementaryIdolOptionsData SupplementaryOptionsData { get; set; } = new SupplementaryIdolOptionsData();
        /// <summary>
        /// Exposes the supplementary options through their base type.
        /// </summary>
        public override SupplementaryIdolOptions SupplementaryOptions => this.SupplementaryOptionsData;
    }
}
