/*
 * Picks the search engine for a repository and carries that engine's extra settings, both
 * changeable only at system administrator level. The SearchEngineData alias names the same enum as
 * SearchEngine, so EngineData and Engine share one type and the override returns it with no
 * conversion.
 */
using SolviVio.Configuration;
using SolviVio.Configuration.JsonAdaptor;
using CyviRel.Extensibility.ExternalRepositories;
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

using SearchEngineData = CyviRel.Extensibility.ExternalRepositories.SearchEngine;
namespace CyviRel.Extensibility.Framework.ExternalRepositories
{
	[Serializable]
	[JsonConfEditor(
		UseNonPublicMembers = true
	)]
    [DataContract]
    public sealed class SearchEngineOptionsData : SearchEngineOptions
    {
		public override SearchEngine Engine => EngineData;

		[DataMember(Name = "engine", IsRequired = false, Order = 1)]
		[SolviVio.Configuration.JsonConfEditor(
			Label = "Search Engine",
			HelpText = "The search engine to be used for indexing and searching the repository.",
			DefaultValue = SearchEngine.DtSearch
		)]
		[SolviVio.Configuration.Security(ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.SystemAdministrator)]
		internal SearchEngineData EngineData { get; set; } = default;

		/// <summary>
		/// Starts as a fresh options object; the editor shows it only when the ShowWhen condition
		/// on the sibling engine value holds.
		/// </summary>
		public override IdolOptions Idol => IdolData;

		[DataMember(Name = "idol", IsRequired = false, Order = 1)]
		[SolviVio.Configuration.JsonConfEditor(
			Label = "IDOL Settings",
			HelpText = "Settings for the IDOL search engine.",
			ShowWhen = ".parent._children{.key == 'engine' && .value == 'Idol' && .value != 0 }"
		)]
		[SolviVio.Configuration.Security(ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.SystemAdministrator)]
		internal IdolOptionsData IdolData { get; set; } = new IdolOptionsData();
	}
}
