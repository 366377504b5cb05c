using System.Runtime.Serialization;

using SolviVio.Configuration;
using SolviVio.Configuration.Logging.Targets;
using SolviVio.Configuration.Logging.NLog.Configuration;
using SolviVio.Configuration.Logging.NLog.Resources;

using Newtonsoft.Json;

namespace CyviRel.AIVaultAppFramework.Logging
{
    /// <summary>
    /// A target that is used to store a limited number of messages in the memory.
    /// Intended to be used by dashboards or VaultApplication UI controls.
    /// </summary>
    public class FilteredMemoryTargetConfiguration : NLogLogTargetConfigurationBase
    {
        /// <summary>
        /// Tab-separated dashboard layout; the memory target built below uses its own "|" layout
        /// instead so LogEntry can parse it.
        /// </summary>
        internal const string DefaultDashboardLayout = "${longdate}\\t(v${application-version})\\t${logger}\\t${log-context}\\t${level}:\\t${message}${onexception:${newline}${exception:format=Message}}";

        private string filterString;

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

        public string FilterString
        {
            get => this.filterString;
            set
            {
                // Each new filter string replaces the memory target, which discards logs collected
                // so far.
                if (this.filterString == value) return;

                this.filterString = value;
                this.Name = $"Dashboard_{this.filterString}";
                // The capacity is fixed at 1000 here; the MaxLogsCount setting below is not passed
                // to this target.
                FilteredMemoryTarget filteredMemoryTarget = new FilteredMemoryTarget(this.filterString)
                {
                    MaxLogsCount = 1000,
                    Layout = NLog.Layouts.Layout.FromString("${longdate}|${level:uppercase=true}|${logger}|${log-context}|${message}|${exception:format=tostring}")
                };

                this.MemoryTarget = filteredMemoryTarget;
            }
        }

        private FilteredMemoryTarget MemoryTarget { get; set; }

        /// <inheritdoc cref="NLogLogTargetConfigurationBase.Advanced"/>
        [DataMember(Order = int.MaxValue)]
        [JsonConfEditor(Label = "Advanced Settings", Hidden = true, ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }")]
        [Security(
            ViewBy = SolviVio.Configuration.SecurityAttribute.UserLevel.SystemAdmin,
            ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.SystemAdmin)]
        public new AdvancedConfiguration Advanced
        {
            get => base.Advanced as AdvancedConfiguration;
            set => base.Advanced = value;
        }

        /// <summary>
        /// Creates the NLog target for use with the configuration. NULL = don't log using this provider.
        /// </summary>
        /// <returns>The NLog target or NULL if this provider isn't to be used.</returns>
        public override NLog.Targets.Target AsNLogTarget()
        {
            // Null until FilterString is set, which means this configuration adds no target.
            return MemoryTarget;
        }

        /// <summary>
        /// The number of messages to keep in the memory
        /// </summary>
        [DataMember(Name = "MessageQueueLength")]
        [JsonConfIntegerEditor(
            Label = "Sets the dashboard message queue length",
            Hidden = true,
            Min = 1,
            Max = 1000,
            HelpText = "The number of log messages to show on the dashboard."
        )]
        [Security(
            ChangeBy = SecurityAttribute.UserLevel.SystemAdmin
        ),
        ]
        public int MaxLogsCount { get; set; } = 50;


        /// <summary>
        /// Gets or sets a <see cref="FilteredMemoryTargetConfiguration.ThisAppOnly"/> value.
        /// </summary>
        [DataMember(Name = "ThisAppOnly")]
        [JsonConfIntegerEditor(Hidden = true, IsRequired = false)]
        [Security(ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.SystemAdmin)]
        public bool ThisAppOnly { get; set; } = true;

        /// <summary>
        /// Gets or sets a <see cref="FilteredMemoryTargetConfiguration.Categories"/> value
        /// </summary>
        [JsonIgnore]
        [MFSkip]
        public LogCategoryEditor Categories { get; set; } = new LogCategoryEditor();

        /// <inheritdoc />
        [DataContract]
        [UsesNLogResourceManager]
        public new class AdvancedConfiguration : NLogLogTargetConfigurationBase.AdvancedConfiguration
        {
            /// <summary>
            /// Gets or sets the message layout which will be used for logging.
            /// </summary>
            [DataMember(Order = 0)]
            [JsonConfEditor(
                DefaultValue = "${longdate}\\t(v${application-version})\\t${logger}\\t${log-context}\\t${level}:\\t${message}${onexception:${newline}${exception:format=Message}",
                Label = "Log Message Format",
                HelpText = @"Please see https://developer.m-files.com/Frameworks/Logging/Layout-Renderers/ for additional information about the placeholders that can be used.
"
            ),
            Security(
                ViewBy = SolviVio.Configuration.SecurityAttribute.UserLevel.SystemAdmin,
                ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.SystemAdmin
            )]
            public string Layout { get; set; } = "${longdate}\\t(v${application-version})\\t${logger}\\t${log-context}\\t${level}:\\t${message}${onexception:${newline}${exception:format=Message}";
        }
    }
}
