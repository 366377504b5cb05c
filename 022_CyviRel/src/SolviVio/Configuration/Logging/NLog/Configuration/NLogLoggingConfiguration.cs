/*
 * Holds the NLog logging setup as serializable data: a default target, lists of file, event log,
 * database and mail targets, and an advanced section with logging exclusion rules, each marked
 * with editor labels and the admin level needed to view or change it. The typed Advanced property
 * wraps the base class's storage, so base and derived code share one advanced object.
 * GetAllLogTargetConfigurations gathers targets by reflecting over the runtime type's public
 * members instead of naming each list. Subclasses can therefore add target lists or fields without
 * overriding it.
 */
using NLog.Layouts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SolviVio.Configuration;
using SolviVio.Configuration.JsonEditor;
using SolviVio.Configuration.Logging.NLog.Resources;
using SecurityAttribute = SolviVio.Configuration.SecurityAttribute;

namespace SolviVio.Configuration.Logging.NLog.Configuration
{
    /// <summary>
    /// Logging configuration that uses NLog for held configurations.
    /// </summary>
    [DataContract]
    [UsesNLogResourceManager]
    // ReSharper disable once InconsistentNaming
    public class NLogLoggingConfiguration : LoggingConfigurationBase
    {
        /// <summary>
        /// The advanced configuration.
        /// </summary>
        [DataMember(Order = int.MaxValue)]
        [JsonConfEditor(
            Label = "$$CyviRel_VaultApplications_Logging_Advanced_Label",
            HelpText = "$$CyviRel_VaultApplications_Logging_Advanced_HelpText",
            Hidden = true,
            ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator, ViewBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public new NLogLoggingConfiguration.AdvancedConfiguration Advanced
        {
            // The as cast yields null when the base holds an advanced object of another type.
            // GetAllLoggingExclusionRules then falls back to an empty list rather than failing.
            get => base.Advanced as NLogLoggingConfiguration.AdvancedConfiguration;
            // Writes through to the base property, so base class code and this typed view read the
            // same instance.
            set => base.Advanced = value;
        }

        /// <summary>
        /// The default log target configuration that is used when no other log targets are enabled.
        /// </summary>
        // ReSharper disable once InconsistentNaming
        [DataMember(Order = 1)]
        [JsonConfEditor(
            Label = "$$NLog_DefaultTargetConfiguration_Label",
            HelpText = "$$NLog_DefaultTargetConfiguration_HelpText",
            Hidden = true,
            ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }",
            DefaultValue = "(not configured, not enabled)")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator, ViewBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public Logging.Targets.DefaultTargetConfiguration DefaultTargetConfiguration { get; set; } = new Logging.Targets.DefaultTargetConfiguration()
        {
            Enabled = false,
            MinimumLogLevel = LogLevel.Info,
        };

        /// <summary>
        /// The target list for file logging.
        /// </summary>
        // ReSharper disable once InconsistentNaming
        [DataMember(Order = 2)]
        [JsonConfEditor(
            Label = "$$NLog_FileTargetConfiguration_Label",
            HelpText = "$$NLog_FileTargetConfiguration_HelpText",
            ChildName = "$$NLog_FileTargetConfiguration_ChildName",
            Hidden = true,
            ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdministrator, ViewBy = SecurityAttribute.UserLevel.VaultAdministrator)]
        public List<Logging.Targets.FileTargetConfiguration> FileTargetConfigurations { get; set; } = new List<Logging.Targets.FileTargetConfiguration>();

        /// <summary>
        /// The target list for event log logging.
        /// </summary>
        // ReSharper disable once InconsistentNaming
        [DataMember(Order = 3)]
        [JsonConfEditor(
            Label = "$$NLog_EventLogConfiguration_Label",
            HelpText = "$$NLog_EventLogConfiguration_HelpText",
            ChildName = "$$NLog_EventLogConfiguration_ChildName",
            Hidden = true,
            ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdministrator, ViewBy = SecurityAttribute.UserLevel.VaultAdministrator)]
        public List<Logging.Targets.EventLogTargetConfiguration> EventLogTargetConfigurations { get; set; } = new List<Logging.Targets.EventLogTargetConfiguration>();

        /// <summary>
        /// The target list for database logging.
        /// </summary>
        // ReSharper disable once InconsistentNaming
        [DataMember(Order = 4)]
        [JsonConfEditor(
            Label = "$$NLog_DatabaseTargetConfiguration_Label",
            HelpText = "$$NLog_DatabaseTargetConfiguration_HelpText",
            ChildName = "$$NLog_DatabaseTargetConfiguration_ChildName",
            Hidden = true,
            ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator, ViewBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public List<Logging.Targets.DatabaseTargetConfiguration> DatabaseTargetConfigurations { get; set; } = new List<Logging.Targets.DatabaseTargetConfiguration>();

        /// <summary>
        /// The target list for email logging.
        /// </summary>
        // ReSharper disable once InconsistentNaming
        [DataMember(Order = 4)]
        [JsonConfEditor(
            Label = "$$NLog_MailTargetConfiguration_Label",
            HelpText = "$$NLog_MailTargetConfiguration_HelpText",
            ChildName = "$$NLog_MailTargetConfiguration_ChildName",
            Hidden = true,
            ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator, ViewBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public List<Logging.Targets.MailTargetConfiguration> MailTargetConfiguration { get; set; } = new List<Logging.Targets.MailTargetConfiguration>();

        /// <inheritdoc />
        public override IEnumerable<ILogTargetConfiguration> GetAllLogTargetConfigurations()
        {
            // The results below are a lazy iterator, so this reflection runs again each time the
            // sequence is enumerated, not once at call time. A list qualifies through covariance:
            // a List of a class implementing ILogTargetConfiguration is assignable to the
            // enumerable type.
            Type
                interfaceType = typeof(ILogTargetConfiguration),
                enumerableType = typeof(IEnumerable<ILogTargetConfiguration>);

            // GetType() is the runtime type, so members declared by subclasses are included too.
            // CanRead skips write-only properties, whose GetValue would throw. Example, assuming
            // the target classes implement the interface: one file target plus a mail list holding
            // [a, null] yields the file target and a.
            foreach (var value in GetType()
                .GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Where(p => p.CanRead && (interfaceType.IsAssignableFrom(p.PropertyType) || enumerableType.IsAssignableFrom(p.PropertyType)))
                .Select(p => p.GetValue(this)))
            {
                // An unset single target or a list set to null contributes nothing instead of
                // throwing.
                if (null == value)
                    continue;

                // This check and the next are independent rather than else-if. A value that is
                // both a target and an enumerable of targets yields itself and then each of its
                // items.
                if (value is ILogTargetConfiguration configuration)
                    yield return configuration;

                // Null entries inside a list are skipped, so callers never receive a null target.
                if (value is IEnumerable<ILogTargetConfiguration> enumerable)
                    foreach (var config in enumerable)
                        if (null != config)
                            yield return config;
            }

            // Public instance fields are scanned the same way as properties. This class declares
            // no public fields, so only fields on a subclass or base type can match here. Fields
            // need no CanRead check.
            foreach (var value in GetType()
                .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Where(f => interfaceType.IsAssignableFrom(f.FieldType) || enumerableType.IsAssignableFrom(f.FieldType))
                .Select(f => f.GetValue(this)))
            {
                // An unassigned field holding a target or list is skipped.
                if (null == value)
                    continue;

                // As with properties, a single target and an enumerable are tested separately, so
                // an object that is both yields itself and its items.
                if (value is ILogTargetConfiguration configuration)
                    yield return configuration;

                // Each non-null item of a list field is yielded in the list's own order after all
                // property results.
                if (value is IEnumerable<ILogTargetConfiguration> enumerable)
                    foreach (var config in enumerable)
                        if (null != config)
                            yield return config;
            }
        }

        /// <summary>
        /// Gets all logging exclusion rules.
        /// </summary>
        /// <returns>The logging exclusion rules.</returns>
        public virtual IEnumerable<NLogLoggingExclusionRule> GetAllLoggingExclusionRules() =>
            Advanced?.LoggingExclusions ?? new List<NLogLoggingExclusionRule>();

        /// <summary>
        /// Advanced configuration.
        /// </summary>
        [DataContract]
        [UsesNLogResourceManager]
        // ReSharper disable once InconsistentNaming
        public class AdvancedConfiguration : LoggingConfigurationBase.AdvancedConfiguration
        {
            /// <summary>
            /// Logging exclusion rules
            /// </summary>
            [DataMember(Order = int.MaxValue)]
            [JsonConfEditor(
                Label = "$$NLog_LoggingExclusions_Label",
                HelpText = "$$NLog_LoggingExclusions_HelpText",
                ChildName = "$$NLog_LoggingExclusions_ChildName")]
            [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator, ViewBy = SecurityAttribute.UserLevel.SystemAdministrator)]
            public List<NLogLoggingExclusionRule> LoggingExclusions { get; set; } = new List<NLogLoggingExclusionRule>();
        }
    }
}
