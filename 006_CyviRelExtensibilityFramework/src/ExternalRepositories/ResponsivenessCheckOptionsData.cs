/*
 * Holds the settings of a periodic responsiveness check as administrator-editable configuration,
 * with public overrides reading internal Data properties that carry the serialized names and
 * editor attributes. The defaults are enabled, a 60-second timeout and a check every 300 seconds
 * (five minutes); each is written both as the editor default and as the property initializer so
 * the two agree.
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
    public sealed class ResponsivenessCheckOptionsData : ResponsivenessCheckOptions
    {
		public override bool Enabled => EnabledData;

		[DataMember(Name = "enabled", Order = 1)]
		[SolviVio.Configuration.JsonConfEditor(
			Label = "Enabled",
			DefaultValue = true
		)]
		[SolviVio.Configuration.Security(ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.Administrator)]
		internal bool EnabledData { get; set; } = true;

		/// <summary>
		/// Unsigned, so a negative timeout cannot be stored; this class applies no other range
		/// check and stores zero as given.
		/// </summary>
		public override UInt32 TimeoutInSeconds => TimeoutInSecondsData;

		[DataMember(Name = "timeoutInSeconds", Order = 1)]
		[SolviVio.Configuration.JsonConfEditor(
			Label = "Timeout in Seconds",
			DefaultValue = 60
		)]
		[SolviVio.Configuration.Security(ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.Administrator)]
		internal UInt32 TimeoutInSecondsData { get; set; } = 60;

		public override UInt32 CheckPeriodInSeconds => CheckPeriodInSecondsData;

		[DataMember(Name = "periodInSeconds", Order = 1)]
		[SolviVio.Configuration.JsonConfEditor(
			Label = "Check Period in Seconds",
			DefaultValue = 300
		)]
		[SolviVio.Configuration.Security(ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.Administrator)]
		internal UInt32 CheckPeriodInSecondsData { get; set; } = 300;

		public override bool ReportErrorsToEventLog => ReportErrorsToEventLogData;

		[DataMember(Name = "reportErrorsToEventLog", Order = 1)]
		[SolviVio.Configuration.JsonConfEditor(
			Label = "Report Errors to Event Log",
			DefaultValue = true
		)]
		[SolviVio.Configuration.Security(ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.Administrator)]
		internal bool ReportErrorsToEventLogData { get; set; } = true;
	}
}
