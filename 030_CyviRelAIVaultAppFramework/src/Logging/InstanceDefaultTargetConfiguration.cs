/*
 * Builds the per-instance file log target. It takes the file target made by the default target
 * configuration, copies its settings into a FilteredFileTarget keyed by InstanceId, and places the
 * log and archive files in a per-instance subfolder of the default logging directory.
 */
using System;
using System.Runtime.Serialization;

using SolviVio.Configuration;
using SolviVio.Configuration.Logging.LayoutRenderers.Application;
using SolviVio.Configuration.Logging.NLog.Configuration;
using SolviVio.Configuration.Logging.NLog.Resources;
using SolviVio.Configuration.Logging.Targets;

using Newtonsoft.Json;

using NLog;
using NLog.Targets;

namespace CyviRel.AIVaultAppFramework.Logging
{
    /// <summary>
    /// Default target (writes to file/output-debug/NT event log/syslog - as applicable).
    /// </summary>
    public class InstanceDefaultTargetConfiguration : DefaultTargetConfiguration
    {
        /// <inheritdoc/>
        public override string TypeName => this.Name;

        /// <inheritdoc/>
        [JsonConfEditor(Hidden = true)]
        [IgnoreDataMember]
        public new string Name
        {
            get => base.Name;
            set => base.Name = value;
        }

        /// <inheritdoc cref="NLogLogTargetConfigurationBase.Advanced"/>
        [JsonIgnore]
        [MFSkip]
        [JsonConfIntegerEditor(Hidden = true, IsRequired = false)]
        public new DefaultTargetConfiguration.AdvancedConfiguration Advanced
        {
            get => base.Advanced;
            set => base.Advanced = value;
        }

        /// <summary>
        /// Serves both as the filter prefix and as the subfolder name. When it is null or empty,
        /// FilteredFileTarget drops every message.
        /// </summary>
        public string InstanceId { get; set; }

        public override NLog.Targets.Target AsNLogTarget()
        {
            var baseTarget = base.AsNLogTarget();
            // Anything but a FileTarget, null included, is rejected, because its settings are
            // copied one by one into the filtered target.
            if (!(baseTarget is FileTarget fileTarget))
            {
                throw new InvalidOperationException($"Failed to create FileTarget. Expected FileTarget but got {baseTarget?.GetType()?.FullName ?? "null"}.");
            }
            // The initializer runs after the constructor, so the ArchiveFileName set here replaces
            // the copied one. For example, InstanceId "A1" with no configured names gives
            // <dir>/A1/current.log and <dir>/A1/{#}.log, and a blank InstanceId leaves out the
            // subfolder.
            return new FilteredFileTarget(InstanceId, fileTarget)
            {
                FileName = System.IO.Path.Combine(GetDefaultTargetLoggingDirectory(),
                    !string.IsNullOrWhiteSpace(InstanceId) ? InstanceId : "",
                    !string.IsNullOrWhiteSpace(base.FileName) ? base.FileName : "current.log"),
                ArchiveFileName = System.IO.Path.Combine(GetDefaultTargetLoggingDirectory(),
                    !string.IsNullOrWhiteSpace(InstanceId) ? InstanceId : "",
                    !string.IsNullOrWhiteSpace(base.FileRotation?.FileName) ? base.FileRotation.FileName : "{#}.log")
            };
        }
        /// <summary>
        /// Gets the base directory that log files should be written to by default.
        /// </summary>
        internal static string GetDefaultTargetLoggingDirectory()
        {
            // A process-level MFAPPLOGDIR wins; blank or whitespace values count as unset.
            var val = Environment.GetEnvironmentVariable("MFAPPLOGDIR", EnvironmentVariableTarget.Process);
            if (!string.IsNullOrWhiteSpace(val))
                return val;
            // Next comes a per-application variable whose name ends with the application guid in
            // upper-case hyphenated form.
            val = Environment.GetEnvironmentVariable($"MFAPPLOGDIR-{(ApplicationDefinition.Guid ?? Guid.Empty).ToString("D").ToUpper()}", EnvironmentVariableTarget.Process);
            if (!string.IsNullOrWhiteSpace(val))
                return val;

            // The fallback is made of NLog layout placeholders, resolved when the target renders
            // its file name.
            return @"${tempdir}/logs/${vault-guid}/${application-guid}/${server-guid}";
        }

        /// <summary>
        /// Gets or sets a <see cref="InstanceDefaultTargetConfiguration.Categories"/> value
        /// </summary>
        [JsonIgnore]
        [MFSkip]
        [JsonConfIntegerEditor(Hidden = true, IsRequired = false)]
        public LogCategoryEditor Categories { get; set; } = new LogCategoryEditor();


    }
}
