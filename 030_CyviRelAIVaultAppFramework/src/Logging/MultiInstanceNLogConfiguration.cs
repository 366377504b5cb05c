/*
 * An NLog logging configuration that offers two targets, the default log location and the instance
 * dashboard. The constructor creates both disabled with a Warn minimum. The four target lists and
 * Advanced are ignored by Json.NET, and GetAllLogTargetConfigurations yields just the two targets,
 * so entries placed in the lists are not returned by it. Exclusion rules are read from Advanced
 * and come back as an empty list when Advanced or its exclusions are null.
 */
using SolviVio.Configuration;
using SolviVio.Configuration.Logging;
using SolviVio.Configuration.Logging.NLog;
using SolviVio.Configuration.Logging.NLog.Configuration;
using SolviVio.Configuration.Logging.NLog.Resources;
using SolviVio.Configuration.Logging.Targets;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace CyviRel.AIVaultAppFramework.Logging
{
    [DataContract]
    [UsesNLogResourceManager]
    public class MultiInstanceNLogConfiguration : NLogLoggingConfiguration
    {
        /// <summary>
        /// JsonIgnore keeps the list out of Json.NET serialization in both directions.
        /// </summary>
        [JsonIgnore]
        [MFSkip]
        public List<FileTargetConfiguration> FileTargetConfigurations { get; set; } = new List<FileTargetConfiguration>();

        [JsonIgnore]
        [MFSkip]
        public List<EventLogTargetConfiguration> EventLogTargetConfigurations { get; set; } = new List<EventLogTargetConfiguration>();

        [JsonIgnore]
        [MFSkip]
        public List<DatabaseTargetConfiguration> DatabaseTargetConfigurations { get; set; } = new List<DatabaseTargetConfiguration>();

        [JsonIgnore]
        [MFSkip]
        public List<MailTargetConfiguration> MailTargetConfiguration { get; set; } = new List<MailTargetConfiguration>();

        /// <summary>
        /// Re-declared only to carry the attributes; it reads and writes base storage, so base code
        /// sees the same value.
        /// </summary>
        [JsonIgnore]
        [MFSkip]
        new public AdvancedConfiguration Advanced { get => base.Advanced; set => base.Advanced = value; }


        public MultiInstanceNLogConfiguration()
        {
            // The chained assignment stores the new target in the property and keeps a local
            // reference to configure it.
            var defaultConfig =
                DefaultTargetConfiguration =
                new InstanceDefaultTargetConfiguration();

            defaultConfig.Enabled = false;
            defaultConfig.MinimumLogLevel = LogLevel.Warn;

            DashboardTargetConfiguration =
                new FilteredMemoryTargetConfiguration()
                {
                    Enabled = false,
                    MinimumLogLevel = LogLevel.Warn
                };
        }

        /// <summary>
        /// As a new auto-property it has its own storage, separate from the base class's member of
        /// the same name; the constructor and GetAllLogTargetConfigurations use this one.
        /// </summary>
        [DataMember(Name = "DefaultTargetConfiguration", Order = 1)]
        [JsonConfEditor(
        Label = "Default Target",
        HelpText = "Logs to the default log location.\n\nThis target is compatible with the M-Files Cloud infrastructure.",
        Hidden = true,
        ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }",
        DefaultValue = "(not configured, not enabled)")]
        [Security(
        ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.UserWithValidPermissions,
        ViewBy = SolviVio.Configuration.SecurityAttribute.UserLevel.UserWithValidPermissions)]
        new public InstanceDefaultTargetConfiguration DefaultTargetConfiguration
        {
            get; set;
        }

        [DataMember(Name = "DashboardTargetConfiguration", Order = 2)]
        [JsonConfEditor(
        Label = "Dashboard Target",
        HelpText = "Logs to the instance dashboard.\n\nThis target is compatible with the M-Files Cloud infrastructure.",
        Hidden = true,
        ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }",
        DefaultValue = "(not configured, not enabled)")]
        [Security(
        ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.UserWithValidPermissions,
        ViewBy = SolviVio.Configuration.SecurityAttribute.UserLevel.UserWithValidPermissions)]
        new public FilteredMemoryTargetConfiguration DashboardTargetConfiguration
        {
            get; set;
        }

        /// <summary>
        /// Yields the default target first, then the dashboard; either is yielded as null if a
        /// caller has set it to null.
        /// </summary>
        public override IEnumerable<ILogTargetConfiguration> GetAllLogTargetConfigurations()
        {
            yield return DefaultTargetConfiguration;
            yield return DashboardTargetConfiguration;
        }
        public override IEnumerable<NLogLoggingExclusionRule> GetAllLoggingExclusionRules()
        {
            // An empty list is returned when Advanced or its LoggingExclusions is null.
            return Advanced?.LoggingExclusions ?? new List<NLogLoggingExclusionRule>();
        }
    }
}
