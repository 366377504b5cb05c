using System.Runtime.Serialization;

namespace SolviVio.Configuration.Logging.NLog
{
	/// <summary>
	/// Describes an exclusion from logging
	/// </summary>
	[JsonConfEditor(NameMember = nameof(LoggerName))]
	public class NLogLoggingExclusionRule
	{
		/// <summary>
		/// Gets/sets the name of the logger to which this rule applies
		/// </summary>
		[DataMember(Order = 1)]
		[JsonConfEditor(Label = "$$NLog_LoggingExclusions_LoggerName_Label",
			HelpText = "$$NLog_LoggingExclusions_LoggerName_HelpText", IsRequired = true)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin, ViewBy = SecurityAttribute.UserLevel.SysAdmin)]
		public string LoggerName { get; set; }

		/// <summary>
		/// Gets/sets the minimum log level required by this rule
		/// </summary>
		[DataMember(Order = 2)]
		[JsonConfEditor(Label = "$$NLog_LoggingExclusions_MinimumLogLevelOverride_Label",
			HelpText = "$$NLog_LoggingExclusions_MinimumLogLevelOverride_HelpText", IsRequired = true)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin, ViewBy = SecurityAttribute.UserLevel.SysAdmin)]
		public LogLevel MinimumLogLevelOverride { get; set; }
	}
}
