/*
 * Holds administrator-editable size and count limits for content passed to a search engine. Public
 * overrides read internal Data properties, and those properties carry the serialized names, editor
 * labels, help texts and defaults. Every value is an unsigned 32-bit figure, so negatives cannot
 * be stored. These classes only store the numbers; any special meaning of zero comes from the code
 * that reads them.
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
    public sealed class SearchEngineContentLimitsData : SearchEngineContentLimits
    {
		public override UInt32 MaxFieldLengthKb => MaxFieldLengthKbData;

		[DataMember(Name = "maxFieldLength", Order = 1)]
		[SolviVio.Configuration.JsonConfEditor(
			Label = "File Content Limit in Kilobytes",
			HelpText = "Defines the maximum amount of file content for a single file in kilobytes.",
			DefaultValue = 100
		)]
		[SolviVio.Configuration.Security(ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.Administrator)]
		internal UInt32 MaxFieldLengthKbData { get; set; } = 100;

		/// <summary>
		/// Defaults to 32 KB against the 100 KB content limit above. As the help text describes it,
		/// a 250 KB file exceeds that limit, so only a 32 KB sample of it would be used.
		/// </summary>
		public override UInt32 SamplingFieldLengthKb => SamplingFieldLengthKbData;

		[DataMember(Name = "samplingFieldLength", Order = 1)]
		[SolviVio.Configuration.JsonConfEditor(
			Label = "Sampling Limit in Kilobytes",
			HelpText = "For files exceeding the file content limit, defines the amount of file content (in kilobytes) to use for searching and indexing.",
			DefaultValue = 32
		)]
		[SolviVio.Configuration.Security(ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.Administrator)]
		internal UInt32 SamplingFieldLengthKbData { get; set; } = 32;

		/// <summary>
		/// Defaults to 1000 sub-files; the help text shown in the editor describes zero as turning
		/// this limit off.
		/// </summary>
		public override UInt32 MaxSubFileCount => MaxSubFileCountData;

		[DataMember(Name = "maxSubFileCount", Order = 1)]
		[SolviVio.Configuration.JsonConfEditor(
			Label = "Maximum Sub-File Count",
			HelpText = "The maximum allowed number of sub-files for a single top-level file. Use zero (0) as the value to disable this limitation.",
			DefaultValue = 1000
		)]
		[SolviVio.Configuration.Security(ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.Administrator)]
		internal UInt32 MaxSubFileCountData { get; set; } = 1000;

		public override UInt32 MaxTotalSubFileLengthKb => MaxTotalSubFileLengthKbData;

		[DataMember(Name = "maxTotalSubFileLength", Order = 1)]
		[SolviVio.Configuration.JsonConfEditor(
			Label = "Sub-File Content Limit in Kilobytes",
			HelpText = "The maximum amount of file content for a sub-file of a single top-level file in kilobytes. Use zero (0) as the value to disable this limitation.",
			DefaultValue = 1000
		)]
		[SolviVio.Configuration.Security(ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.Administrator)]
		internal UInt32 MaxTotalSubFileLengthKbData { get; set; } = 1000;

		public override UInt32 MaxTotalFileDataLengthKb => MaxTotalFileDataLengthKbData;

		/// <summary>
		/// Applies to one object as a whole rather than to a single file; its default of 1000 KB is
		/// ten times the per-file default of 100.
		/// </summary>
		[DataMember(Name = "maxTotalFileDataLength", Order = 1)]
		[SolviVio.Configuration.JsonConfEditor(
			Label = "Object Content Limit in Kilobytes",
			HelpText = "The maximum total amount of file content for a single object in kilobytes. Use zero (0) as the value to disable this limitation.",
			DefaultValue = 1000
		)]
		[SolviVio.Configuration.Security(ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.Administrator)]
		internal UInt32 MaxTotalFileDataLengthKbData { get; set; } = 1000;
	}
}
