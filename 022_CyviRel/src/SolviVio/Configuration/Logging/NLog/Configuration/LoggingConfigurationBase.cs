using SolviVio.Configuration.Logging.NLog.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;


namespace SolviVio.Configuration.Logging.NLog.Configuration
{
	/// <summary>
	/// Base class for a configuration.
	/// </summary>
	[DataContract]
	[UsesNLogResourceManager]
	public abstract class LoggingConfigurationBase
		: ILoggingConfiguration
	{
		#region Constants
		/// <summary>
		/// A static configuration to show a member only when the configuration is enabled.
		/// </summary>
		public const string ShowOnlyWhenEnabled = ".parent._children{.key == 'Enabled' && .value == true }";
		#endregion

		#region ILoggingConfiguration implementation
		/// <inheritdoc />
		[IgnoreDataMember]
		[JsonConfEditor(Hidden = true)]
		string ILoggingConfiguration.TypeName => GetType().FullName;

		/// <summary>
		/// The advanced logging options.
		/// </summary>
		[DataMember(Order = int.MaxValue)]
		[JsonConfEditor(
			Label = "$$CyviRel_VaultApplications_Logging_Advanced_Label",
			HelpText = "$$CyviRel_VaultApplications_Logging_Advanced_HelpText",
			Hidden = true,
			ShowWhen = ShowOnlyWhenEnabled
			)]
		[Security(
			ViewBy = SecurityAttribute.UserLevel.Owner,
			ChangeBy = SecurityAttribute.UserLevel.Owner)]
		public LoggingConfigurationBase.AdvancedConfiguration Advanced { get; set; }

		/// <inheritdoc />
		bool ILoggingConfiguration.RenderInternalLogs => this.Advanced?.RenderInternalLogMessages ?? false;

		/// <inheritdoc />
		public abstract IEnumerable<ILogTargetConfiguration> GetAllLogTargetConfigurations();

		/// <inheritdoc />
		public virtual IEnumerable<ILogTargetConfiguration> GetEnabledLoggingTargets()
		{
			// Nothing configured.
			if (!this.Enabled)
				yield break;

			// Null entries and disabled targets are dropped before validation so neither is ever
			// returned.
			IEnumerable<ILogTargetConfiguration> enabledLogTargets = 
				(this.GetAllLogTargetConfigurations()
					.Where(t => t != null)
					.Where(t => t.Enabled))
					?? Enumerable.Empty<ILogTargetConfiguration>();
			// A target with any warning or error finding is excluded; only targets with no such
			// findings are handed to the logging setup.
			enabledLogTargets = enabledLogTargets
				.Where(t => !t.GetValidationFindings().Any(
					f => f.Type == ValidationFindingType.Warning
						|| f.Type == ValidationFindingType.Error ));
			// Enumeration is deferred; targets and their findings are re-evaluated each time the
			// result is iterated.
			foreach (var target in enabledLogTargets)
				yield return target;
		}

		/// <inheritdoc />
		public virtual IEnumerable<ValidationFinding> GetValidationFindings() =>
			GetAllLogTargetConfigurations().SelectMany(t => t.GetValidationFindings());
		#endregion

		#region Advanced options
		/// <summary>
		/// The sensitivity level a framework is configured to.
		/// </summary>
		public LogSensitivity Sensitivity
			=> this.Advanced?.Sensitivity ?? LogSensitivity.Minimum;

		/// <summary>
		/// A set gathered from the custom logging sensitivity flags.
		/// </summary>
		public IEnumerable<SensitivityFlag> CustomSensitivityFlags =>
			SensitivityFlag.FromNames(
				this.Advanced
					?.CustomSensitivityFlags
					?.Where(kvp => kvp.Value)
					?.Select(kvp => kvp.Key));
		#endregion

		#region Base configuration
		/// <summary>
		/// When enabled, logging is enabled. Otherwise, the configured log targets will be ignored.
		/// </summary>
		[DataMember(Order = 0)]
		[JsonConfEditor(
			Label = "$$CyviRel_VaultApplications_Logging_Enabled_Label",
			HelpText = "$$CyviRel_VaultApplications_Logging_Enabled_HelpText",
			DefaultValue = false
			)]
		[Security(
			ViewBy = SecurityAttribute.UserLevel.Owner,
			ChangeBy = SecurityAttribute.UserLevel.Owner)]
		public bool Enabled { get; set; } = false;
		#endregion

		/// <summary>
		/// Advanced logging options.
		/// </summary>
		[DataContract]
		[UsesNLogResourceManager]
		public class AdvancedConfiguration
		{
			/// <summary>
			/// Shows a member only when the custom sensitivity level is selected.
			/// </summary>
			internal const string ShowOnlyWhenCustomSensitivityLevel = ".parent._children{.key == 'Sensitivity' && .value == 'Custom'}";

			/// <summary>
			/// The custom sensitivity flags, keyed by flag id.
			/// </summary>
			[DataMember(Order = int.MaxValue - 9)]
			[JsonConfEditor(
				Label = "$$CyviRel_VaultApplication_Logging_CustomSensitivity_Label",
				HelpText = "$$CyviRel_VaultApplication_Logging_CustomSensitivity_HelpText",
				ChildName = "$$CyviRel_VaultApplication_Logging_CustomSensitivity_ChildName",
				Hidden = true,
				ShowWhen = ShowOnlyWhenCustomSensitivityLevel
				)]
			[ObjectMembers(typeof(SensitivityFlagEditor))]
			public Dictionary<string, bool> CustomSensitivityFlags { get; set; }

			/// <summary>
			/// Whether internal log messages are rendered.
			/// </summary>
			[DataMember]
			[JsonConfEditor(
				Label = "$$CyviRel_VaultApplications_Logging_RenderInternalLogMessages_Label",
				HelpText = "$$CyviRel_VaultApplications_Logging_RenderInternalLogMessages_HelpText",
				DefaultValue = false
				)]
			[Security(
				ViewBy = SecurityAttribute.UserLevel.Owner,
				ChangeBy = SecurityAttribute.UserLevel.Owner)]
			public bool RenderInternalLogMessages { get; set; } = false;

			/// <summary>
			/// The sensitivity level of the logs.
			/// </summary>
			[DataMember(Order = int.MaxValue - 10)]
			[JsonConfEditor(
				DefaultValue = LogSensitivity.Minimum,
				Label = "$$CyviRel_VaultApplication_Logging_Sensitivity_Label",
				HelpText = "$$CyviRel_VaultApplication_Logging_Sensitivity_HelpText"
				)]
			public LogSensitivity Sensitivity { get; set; } = LogSensitivity.Minimum;
		}
	}
}
