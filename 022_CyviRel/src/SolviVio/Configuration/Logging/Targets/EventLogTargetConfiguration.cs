/*
 * Holds the settings for a Windows Event Log logging target and turns them into an NLog
 * EventLogTarget when AsNLogTarget is called. The Default* constants supply both the property
 * initializers and the editor defaults, so a new instance matches what the editor shows. The
 * constructor creates the nested AdvancedConfiguration, and AsNLogTarget reads its Layout.
 * MachineName, Source, Log and EventId are copied to the target unchanged, while the layout falls
 * back to DefaultLayout when missing.
 */
namespace SolviVio.Configuration.Logging.Targets
{
	using SolviVio.Configuration;
	using SolviVio.Configuration.Logging.LayoutRenderers;
	using SolviVio.Configuration.Logging.LayoutRenderers.Application;
	using SolviVio.Configuration.Logging.NLog.Resources;
	using global::NLog.Targets;

	[System.Runtime.Serialization.DataContract]
	[UsesNLogResourceManager]
	public class EventLogTargetConfiguration : NLogLogTargetConfigurationBase
	{
		/// <summary>
		/// "." names the local machine.
		/// </summary>
		internal const string DefaultMachineName = ".";

		/// <summary>
		/// A layout string that NLog renders for each event, giving the application name, a space,
		/// then the version.
		/// </summary>
		internal const string DefaultSource = "${application-name} ${application-version}";

		/// <summary>
		/// Names the standard Windows Application event log.
		/// </summary>
		internal const string DefaultLog = "Application";

		/// <summary>
		/// Reads the EventID event property and writes 0 when it is absent or empty.
		/// </summary>
		internal const string DefaultEventId = "${event-properties:EventID:whenEmpty=0}";

		/// <summary>
		/// The vault guid is upper-cased and wrapped in braces; \r\n separates the header lines
		/// from the message and exception.
		/// </summary>
		internal const string DefaultLayout = "${vault-name} {${uppercase:${vault-guid}}}\r\n${application-name} ${application-version} (Process ID: ${processid})\r\n----\r\n${logger}\r\n${callsite}\r\n\r\n${ndlc}\r\n\r\n${message}${exception:format=ToString}";

		/// <summary>
		/// Only Advanced needs setting here, because the other properties get their defaults from
		/// initializers. Using the nested type is what lets the Advanced getter's cast succeed.
		/// </summary>
		public EventLogTargetConfiguration()
		{
			this.Advanced = new AdvancedConfiguration();
		}

		public override string TypeName => "Windows Event Log";

		/// <summary>
		/// All four target properties share Order 1000 and stay hidden in the editor until the
		/// sibling Enabled value is true.
		/// </summary>
		[System.Runtime.Serialization.DataMember(Order = 1000)]
		[SolviVio.Configuration.JsonConfEditor(
			DefaultValue = DefaultMachineName,
			Label = "$$NLog_Targets_EventLog_MachineName_Label",
			HelpText = "$$NLog_Targets_EventLog_MachineName_HelpText\n\n$$NLog_LayoutRenderers_HelpText",
			Hidden = true,
			ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }"
		)]
		public string MachineName { get; set; } = DefaultMachineName;

		[System.Runtime.Serialization.DataMember(Order = 1000)]
		[SolviVio.Configuration.JsonConfEditor(
			DefaultValue = DefaultSource,
			Label = "$$NLog_Targets_EventLog_Source_Label",
			HelpText = "$$NLog_Targets_EventLog_Source_HelpText\n\n$$NLog_LayoutRenderers_HelpText",
			Hidden = true,
			ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }"
		)]
		public string Source { get; set; } = DefaultSource;

		/// <summary>
		/// Uses the multiline editor, unlike the other target properties, but it still holds a
		/// single log name.
		/// </summary>
		[System.Runtime.Serialization.DataMember(Order = 1000)]
		[SolviVio.Configuration.MultilineTextEditor(
			DefaultValue = DefaultLog,
			Label = "$$NLog_Targets_EventLog_Log_Label",
			HelpText = "$$NLog_Targets_EventLog_Log_HelpText\n\n$$DefaultValue_Label" + DefaultLog + "\n\n$$NLog_LayoutRenderers_HelpText",
			Hidden = true,
			ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }"
		)]
		public string Log { get; set; } = DefaultLog;



		/// <summary>
		/// Kept as a layout string so each log event can supply its own id.
		/// </summary>
		[System.Runtime.Serialization.DataMember(Order = 1000)]
		[SolviVio.Configuration.JsonConfEditor(
			DefaultValue = DefaultEventId,
			Label = "$$NLog_Targets_EventLog_EventId_Label",
			HelpText = "$$NLog_Targets_EventLog_EventId_HelpText\n\n$$DefaultValue_Label" + DefaultEventId + "\n\n$$NLog_LayoutRenderers_HelpText",
			Hidden = true,
			ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }"
		)]
		public string EventId { get; set; } = DefaultEventId;

		[System.Runtime.Serialization.DataMember(Order = int.MaxValue)]
		[SolviVio.Configuration.JsonConfEditor(
			Label = "$$CyviRel_VaultApplications_Logging_Advanced_Label",
			HelpText = "$$CyviRel_VaultApplications_Logging_Advanced_HelpText",
			Hidden = true,
			ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }"
		)]
		[SolviVio.Configuration.Security(
			ChangeBy = SecurityAttribute.UserLevel.ElevatedDeveloper,
			ViewBy = SecurityAttribute.UserLevel.ElevatedDeveloper
		)]
		new public AdvancedConfiguration Advanced
		{
			// A base value of any other type reads as null, and AsNLogTarget then falls back to
			// DefaultLayout.
			get => base.Advanced as AdvancedConfiguration;
			set => base.Advanced = value;
		}

		public override Target AsNLogTarget()
		{

			// Built directly rather than through the base class, so only the properties assigned
			// here reach the target; MaxMessageLength and OverflowAction in Advanced are not
			// applied by this method.
			var target = new EventLogTarget() { Name = this.Name };
			// A null Advanced or missing layout falls back to DefaultLayout; the helper receives
			// the stored text, which may hold escaped newlines and tabs to convert.
			target.Layout = UnescapeNewLinesAndTabs(this.Advanced?.Layout, DefaultLayout);
			// These four are copied as stored, with no blank-value fallback, so an empty
			// MachineName or Source reaches NLog as empty.
			target.MachineName = this.MachineName;
			target.Source = this.Source;
			target.Log = this.Log;
			target.EventId = this.EventId;
			return target;
		}

		/// <summary>
		/// Stores the layout text along with message-length and overflow settings for the event-log
		/// target.
		/// </summary>
		[System.Runtime.Serialization.DataContract]
		[UsesNLogResourceManager]
		new public class AdvancedConfiguration : NLogLogTargetConfigurationBase.AdvancedConfiguration
		{
			/// <summary>
			/// 16_384 characters is both the default and the highest value the editor accepts.
			/// </summary>
			internal const long DefaultMaxMessageLength = 16_384;

			internal const EventLogOverflowAction DefaultOverflowAction = EventLogOverflowAction.Truncate;

			/// <summary>
			/// Declares its own storage instead of forwarding to base.Layout. Code that reads the
			/// value through a base-typed reference therefore sees the base property, not this one.
			/// </summary>
			[System.Runtime.Serialization.DataMember(Order = 0)]
			[SolviVio.Configuration.JsonConfEditor(
				DefaultValue = DefaultLayout,
				Label = "$$NLog_Targets_EventLog_Layout_Label",
				HelpText = "$$NLog_Targets_EventLog_Layout_HelpText\n\n$$DefaultValue_Label\n" + DefaultLayout + "\n\n$$NLog_LayoutRenderers_HelpText"
			)]
			new public string Layout { get; set; } = DefaultLayout;

			/// <summary>
			/// The editor limits this value to the range 1 to 16_384.
			/// </summary>
			[System.Runtime.Serialization.DataMember(Order = 1)]
			[SolviVio.Configuration.JsonConfIntegerEditor(
				DefaultValue = DefaultMaxMessageLength,
				Label = "$$NLog_Targets_EventLog_MaxMessageLength_Label",
				HelpText = "$$NLog_Targets_EventLog_MaxMessageLength_HelpText",
				Min = 1,
				Max = DefaultMaxMessageLength
			)]
			public long MaxMessageLength { get; set; } = DefaultMaxMessageLength;

			/// <summary>
			/// Truncate by default. AsNLogTarget does not pass this to the target, so changing it
			/// has no effect there.
			/// </summary>
			[System.Runtime.Serialization.DataMember(Order = 2)]
			[SolviVio.Configuration.JsonConfEditor(
				DefaultValue = DefaultOverflowAction,
				Label = "$$NLog_Targets_EventLog_OverflowAction_Label",
				HelpText = "$$NLog_Targets_EventLog_OverflowAction_HelpText"
			)]
			public EventLogOverflowAction OverflowAction { get; set; } = DefaultOverflowAction;
		}

		/// <summary>
		/// The underlying values follow declaration order: Truncate is 0, Split is 1 and Discard is
		/// 2. Reordering the members changes those numbers.
		/// </summary>
		public enum EventLogOverflowAction
		{
			[SolviVio.Configuration.JsonConfEditor(
				Label = "$$NLog_Targets_EventLog_EventLogOverflowAction_Truncate_Label",
				HelpText = "$$NLog_Targets_EventLog_EventLogOverflowAction_Truncate_HelpText"
			)]
			Truncate,

			[SolviVio.Configuration.JsonConfEditor(
				Label = "$$NLog_Targets_EventLog_EventLogOverflowAction_Split_Label",
				HelpText = "$$NLog_Targets_EventLog_EventLogOverflowAction_Split_HelpText"
			)]
			Split,

			[SolviVio.Configuration.JsonConfEditor(
				Label = "$$NLog_Targets_EventLog_EventLogOverflowAction_Discard_Label",
				HelpText = "$$NLog_Targets_EventLog_EventLogOverflowAction_Discard_HelpText"
			)]
			Discard
		}

	}
}
