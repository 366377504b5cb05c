using SolviVio.Configuration.Logging.NLog.Configuration;
using SolviVio.Configuration.Logging.NLog.Resources;
using SolviVio.Configuration.Logging.NLog.Targets;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.Logging.Configuration
{
	[DataContract]
	[UsesNLogResourceManager]
	public abstract class LogTargetConfigurationBase
		: ILogTargetConfiguration
	{
		#region Constants
		/// <summary>
		/// Editor visibility rule: a member carrying this ShowWhen is only shown while the sibling
		/// Enabled flag on the same target is true.
		/// </summary>
		internal const string ShowOnlyWhenEnabled = ".parent._children{.key == '" + nameof(Enabled) + "' && .value == true }";
		#endregion

		#region ILogTargetConfiguration
		#region Members
		/// <summary>
		/// Gets/sets the name of the target
		/// </summary>
		/// <remarks>
		/// Must NOT be null, empty or whitespace
		/// </remarks>
		[DataMember(Order = 0)]
		[JsonConfEditor(Label = "$$CyviRel_VaultApplication_Logging_Name_Label", HelpText = "$$CyviRel_VaultApplication_Logging_Name_HelpText", IsRequired = true)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin, ViewBy = SecurityAttribute.UserLevel.SysAdmin)]
		public string Name { get; set; }

		/// <summary>
		/// Gets the full type name of the target
		/// </summary>
		public virtual string TypeName => GetType().FullName;

		/// <summary>
		/// Validates the target instance
		/// </summary>
		public virtual IEnumerable<ValidationFinding> GetValidationFindings()
		{
			// A missing name is reported as an error finding rather than thrown, so all findings
			// can be collected in one pass.
			if (string.IsNullOrWhiteSpace(Name))
				yield return new ValidationFinding
				(
					ValidationFindingType.Error,
					GetType().FullName + "." + nameof(Name),
					Findings.TargetNameNotConfigured
				);
		}
		#endregion
		#endregion

		#region Properties
		/// <summary>
		/// Gets the complete, ordered list of level overrides
		/// </summary>
		public virtual IEnumerable<LoggerLevelOverride> GetLogLevelOverrides()
		{
			// A null Categories (for example after deserialising a config without it) falls back
			// to an empty editor so category overrides still resolve.
			var categories = this.Categories ?? new LogCategoryEditor();
			// Category-derived overrides come first and the per-logger LevelOverrides are appended
			// after them; callers rely on this order, so explicit overrides follow the category
			// ones.
			IEnumerable<LoggerLevelOverride> retVal = new List<LoggerLevelOverride>(
				categories.GetLogLevelOverrides(this.MinimumLogLevel));
			// Null LevelOverrides simply contributes nothing instead of failing the concatenation.
			if (null != this.LevelOverrides)
				retVal = retVal.Concat(this.LevelOverrides);
			return retVal;
		}
		#endregion

		#region Members
		#region General
		/// <summary>
		/// Gets/sets whether the target is enabled
		/// </summary>
		[DataMember(Order = 1)]
		[JsonConfEditor(Label = "$$NLog_Target_Enabled_Label", HelpText = "$$NLog_Target_Enabled_HelpText", DefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin, ViewBy = SecurityAttribute.UserLevel.SysAdmin)]
		public bool Enabled { get; set; } = false;
		#endregion

		#region Logging
		/// <summary>
		/// Gets/sets the minimum log level
		/// </summary>
		/// <remarks>
		/// The logging system will only propagate log entries to this target if their configured level
		/// is equal to or above this one
		/// </remarks>
		/// <example>
		/// If this is set to Warn only Warn, Error and Fatal events will be shown.
		/// If this is set to Debug Debug, Info, Warn, Error and Fatal events will be shown.
		/// </example>
		[DataMember(Order = 2)]
		[JsonConfEditor(Label = "$$NLog_DefaultLogLevel_Label", HelpText = "$$NLog_DefaulLogLevel_HelpText", DefaultValue = LogLevel.Warn, Hidden = true, ShowWhen = ShowOnlyWhenEnabled)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin, ViewBy = SecurityAttribute.UserLevel.SysAdmin)]
		public LogLevel MinimumLogLevel { get; set; } = LogLevel.Warn;

		/// <summary>
		/// Level Categories
		/// </summary>
		[DataMember(Order = 4)]
		[JsonConfEditor(Label = "$$NLog_Categories_Label",
			HelpText = "$$NLog_Categories_HelpText", Hidden = true,
			ShowWhen = ShowOnlyWhenEnabled)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin, ViewBy = SecurityAttribute.UserLevel.SysAdmin)]
		public LogCategoryEditor Categories { get; set; } = new LogCategoryEditor();

		/// <summary>
		/// Custom overrides per named logger
		/// </summary>
		[DataMember(Order = 5)]
		[JsonConfEditor(Label = "$$NLog_LoggerLevelOverrides_Label",
			HelpText = "$$NLog_LoggerLevelOverrides_HelpText",
			ChildName = "$$NLog_LoggerLevelOverride_ChildName",
			Hidden = true, ShowWhen = ShowOnlyWhenEnabled)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin, ViewBy = SecurityAttribute.UserLevel.SysAdmin)]
		public List<LoggerLevelOverride> LevelOverrides { get; set; } = new List<LoggerLevelOverride>();
		#endregion

		#region Advanced Options
		/// <summary>
		/// Order int.MaxValue keeps the advanced block serialised after every other member,
		/// including members added by derived targets.
		/// </summary>
		[DataMember(Order = int.MaxValue)]
		[JsonConfEditor(Label = "$$CyviRel_VaultApplications_Logging_Advanced_Label", HelpText = "$$CyviRel_VaultApplications_Logging_Advanced_HelpText", Hidden = true, ShowWhen = ShowOnlyWhenEnabled)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin, ViewBy = SecurityAttribute.UserLevel.SysAdmin)]
		public AdvancedConfiguration Advanced { get; set; } = new AdvancedConfiguration();

		/// <summary>
		/// Empty here; derived targets extend it with their own advanced options.
		/// </summary>
		[DataContract]
		public class AdvancedConfiguration
		{ }
		#endregion
		#endregion

		#region Methods
		/// <summary>
		/// Each concrete target builds its own NLog target from these settings.
		/// </summary>
		public abstract global::NLog.Targets.Target AsNLogTarget();
		#endregion
	}
}
