/*
 * Groups a repository's search indexing settings: the search engine choice, separate option sets
 * for metadata, file data and the two combined, and scalar settings for change handling,
 * visibility checks, error reporting and batch sizing. As in the sibling option classes, public
 * overrides read internal Data properties that carry the serialized names and editor attributes.
 * The engine options require system administrator level, while the other settings require vault
 * administrator level. Two settings are hidden from the editor but are still serialized.
 */
using SolviVio.Configuration;
using SolviVio.Configuration.JsonAdaptor;
using CyviRel.Extensibility.ExternalRepositories;
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.Framework.ExternalRepositories
{
	[Serializable]
	[JsonConfEditor(
		UseNonPublicMembers = true
	)]
	[DataContract]
	internal sealed class SearchIndexOptionsData : SearchIndexOptions
	{
		/// <summary>
		/// The constructor body runs after the property initializers, so the three indexing option
		/// objects held afterwards are the ones created here; SearchEngineOptionsData keeps its
		/// initializer instance.
		/// </summary>
		internal SearchIndexOptionsData()
		{
			this.FiledataIndexingOptionsData = new FiledataIndexingOptionsData();
			this.MetadataIndexingOptionsData = new MetadataIndexingOptionsData();
			this.CombinedIndexingOptionsData = new CombinedIndexingOptionsData();
		}

		public override SearchEngineOptions SearchEngineOptions => SearchEngineOptionsData;

		/// <summary>
		/// Unlike its siblings, this backing property is public, and it is the only one in the
		/// class guarded at system administrator level.
		/// </summary>
		[DataMember(Name = "searchEngineOptions", IsRequired = false, Order = 8)]
		[JsonConfEditor(
			Label = "Search Engine"
		)]
		[SolviVio.Configuration.Security(ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.SystemAdmin)]
		public SearchEngineOptionsData SearchEngineOptionsData { get; set; } = new SearchEngineOptionsData();

		public override MetadataIndexingOptions MetadataIndexingOptions => MetadataIndexingOptionsData;

		[DataMember(Name = "metadataIndexingOptions", IsRequired = false, Order = 1)]
		[JsonConfEditor(
			Label = "Metadata"
		)]
		[SolviVio.Configuration.Security(ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.VaultAdmin)]
		internal MetadataIndexingOptionsData MetadataIndexingOptionsData { get; set; }= new MetadataIndexingOptionsData();

		public override FiledataIndexingOptions FiledataIndexingOptions => FiledataIndexingOptionsData;

		[DataMember(Name = "filedataIndexingOptions", IsRequired = false, Order = 2)]
		[JsonConfEditor(
			Label = "File Data"
		)]
		[SolviVio.Configuration.Security(ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.VaultAdmin)]
		internal FiledataIndexingOptionsData FiledataIndexingOptionsData { get; set; } = new FiledataIndexingOptionsData();

		public override CombinedIndexingOptions CombinedIndexingOptions => CombinedIndexingOptionsData;

		/// <summary>
		/// Order 8 is shared with the search engine options and the batch size;
		/// DataContractSerializer writes members of equal Order alphabetically by data-member name.
		/// </summary>
		[DataMember(Name = "combinedIndexingOptions", IsRequired = false, Order = 8)]
		[JsonConfEditor(
			Label = "Combined: Metadata and File Data"
		)]
		[SolviVio.Configuration.Security(ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.VaultAdmin)]
		internal CombinedIndexingOptionsData CombinedIndexingOptionsData { get; set; } = new CombinedIndexingOptionsData();

		public override bool ReactToChangesInObjects => ReactToChangesInObjectsData;

		/// <summary>
		/// Serialized as indexObjectModifications although the override is named
		/// ReactToChangesInObjects; stored configuration must use the data-member name.
		/// </summary>
		[DataMember(Name = "indexObjectModifications", IsRequired = false, Order = 3)]
		[JsonConfEditor(
			Label = "Index Object Modifications",
			HelpText = "Defines whether object information is updated in the index upon accessing the object in M-Files if the corresponding object in the external repository is of a newer version.",
			DefaultValue = true
		)]
		[SolviVio.Configuration.Security(ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.VaultAdmin)]
		internal bool ReactToChangesInObjectsData { get; set; } = true;

		public override bool EnforceVersionVisibilityToUserInSearches => EnforceVersionVisibilityToUserInSearchesData;

		[DataMember(Name = "verifyVersionVisibilityToUserInSearches", IsRequired = false, Order = 4)]
		[JsonConfEditor(
			Label = "Verify User Access to Objects from External Repository in Searches",
			HelpText = "If this option is enabled, when the user performs a search, object availability is verified by checking, for example, whether the objects found via the search still exist and whether the user still has the appropriate access rights to them in the external repository. Objects that are no longer available to the user are not displayed in the search results either.",
			DefaultValue = false
		)]
		[SolviVio.Configuration.Security(ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.VaultAdmin)]
		internal bool EnforceVersionVisibilityToUserInSearchesData { get; set; } = false;

		public override int ErrorLimitInOneBatch => ErrorLimitInOneBatchData;

		/// <summary>
		/// Stored as a signed int with a default of 20; this class applies no range to it.
		/// </summary>
		[DataMember(Name = "errorLimitInOneBatch", IsRequired = false, Order = 5)]
		[JsonConfEditor(
			Label = "Maximum Number of Errors Reported During an Indexing Batch",
			DefaultValue = 20
		)]
		[SolviVio.Configuration.Security(ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.VaultAdmin)]
		internal int ErrorLimitInOneBatchData { get; set; } = 20;

        public override bool IndexAccessControlLists => IndexAccessControlListsData;

		/// <summary>
		/// Hidden from the editor like the error reporting level below, yet still read from and
		/// written to the stored configuration; defaults to true.
		/// </summary>
		[DataMember(Name = "indexAcls", IsRequired = false, Order = 6)]
		[JsonConfEditor(
			Label = "Index Permission Data",
			Hidden = true,
			DefaultValue = true
		)]
		[SolviVio.Configuration.Security(ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.VaultAdmin)]
		internal bool IndexAccessControlListsData { get; set; } = true;

        public override ErrorReportingLevel ErrorReportingLevel => ErrorReportingLevelData;

		/// <summary>
		/// Hidden from the editor, so this value comes from the stored configuration rather than
		/// from the editor form; it defaults to Info.
		/// </summary>
		[DataMember(Name = "errorReportingLevel", IsRequired = false, Order = 7)]
		[JsonConfEditor(
			Label = "Severity of Errors to Report During Indexing",
			Hidden = true,
			DefaultValue = ErrorReportingLevel.Info
		)]
		[SolviVio.Configuration.Security(ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.VaultAdmin)]
		internal ErrorReportingLevel ErrorReportingLevelData { get; set; } = ErrorReportingLevel.Info;

        public override UInt32 IndexJobBatchSize => IndexJobBatchSizeData;

		/// <summary>
		/// The integer editor's minimum of 0 matches what the unsigned type already allows. The
		/// help text says 0 selects the default batch size, and the initializer of 0 matches the
		/// editor default.
		/// </summary>
		[DataMember(Name = "indexJobBatchSize", IsRequired = false, Order = 8)]
		[JsonConfIntegerEditor(
			Label = "Indexing job batch size",
			HelpText = "The indexing job batch size. 0 to use the default batch size.",
			DefaultValue = 0,
			Min = 0
		)]
		[SolviVio.Configuration.Security(ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.VaultAdmin)]
		internal UInt32 IndexJobBatchSizeData { get; set; } = 0;
	}
}
