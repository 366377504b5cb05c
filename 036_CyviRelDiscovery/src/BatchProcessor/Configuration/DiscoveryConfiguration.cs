/*
 * Holds the settings of one discovery instance. They are read and written under data-contract key
 * names and described to the configuration editor by attributes that set labels, defaults, limits,
 * admin-only changes and ShowWhen rules keyed on the selected scenario. Scenario is backed by a
 * BatchScenarioType object that is rebuilt on each set. Each scenario has a description text and a
 * settings block that the editor shows only while that scenario is selected. The static cleanup
 * method works on the raw JSON text instead and drops the settings blocks of unselected scenarios
 * once the instance is enabled.
 */
using CyviRel.AIVaultAppFramework;
using CyviRel.AIVaultAppFramework.Logging;
using CyviRel.BatchProcessor.Configuration;
using CyviRel.BatchProcessor.Configuration.Interfaces;
using CyviRel.BatchProcessor.Scenarios.Configuration;
using CyviRel.Discovery.Logging;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.IntelligenceServices.Declaration;
using SolviVio.Configuration;
using Newtonsoft.Json.Linq;
using System;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace CyviRel.Discovery.BatchProcessor.Configuration
{
    /// <summary>
    /// Configuration for the Discovery scenario.
    /// </summary>
    [Serializable]
    [DataContract]
    [JsonConfEditor]
    public class DiscoveryConfiguration : IInstanceConfiguration, IIntelligenceComponentConfiguration, IBatchConfiguration
    {
        /// <summary>
        /// Used both as the initial BatchSize value and as that field's editor default, so the two
        /// stay equal when this constant is changed.
        /// </summary>
        public const int DefaultBatchSize = 20;

        #region Overrides from CommonConfiguration
        #region UI hidden properties
        /// <summary>
        /// These three values carry no DataMember, so the data contract does not store them, and
        /// JsonIgnore keeps them out of System.Text.Json output; they keep their initializer values
        /// unless code sets them.
        /// </summary>
        [MFSkip]
        [JsonIgnore]
        public bool TrackFileSize { get; set; } = true;

        /// <summary>
        /// Starts at the UTC time when the object is constructed.
        /// </summary>
        [MFSkip]
        [JsonIgnore]
        public DateTime AnalysisCriteriaLastModified { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Starts at the None scenario; the Scenario property below reads its selection from this
        /// object and replaces the object on every set.
        /// </summary>
        [MFSkip]
        [JsonIgnore]
        public BatchScenarioType BatchScenarioType { get; set; } = new BatchScenarioType( BatchScenarioType.ScenarioType.None );
        #endregion

        #region UI visible properties
        /// <summary>
        /// The ShowWhen rules used throughout are checked by the editor against the sibling key
        /// scenario; this one shows the field for any scenario except None. Order values fix each
        /// member's position in the serialized data contract.
        /// </summary>
        [DataMember(Name = "displayName", IsRequired = false, Order = 30)]
        [TextEditor( Label = "Display Name", DefaultValue = "Display name", MaxLength = 100, HelpText = "An informative display name for this configuration instance. It will be displayed in the list of configured instances.", IsRequired = true, ShowWhen = ".parent._children{ .key == 'scenario' && (.value != 'None') }" )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ADMIN)]
        public string DisplayName { get; set; } = "<New Configuration>";

        /// <summary>
        /// Shown only for the Custom scenario, unlike the display name, which appears for every
        /// scenario except None.
        /// </summary>
        [DataMember(Name = "description", IsRequired = false, Order = 31)]
        [MultilineTextEditor(Label = "Description", DefaultValue = "", ShowWhen = ".parent._children{ .key == 'scenario' && .value == 'Custom' }", MaxRowHeight = 5 )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ADMIN)]
        public string Description { get; set; } = "";

        /// <summary>
        /// Hidden in the editor. With no Order set, the data contract places it ahead of every
        /// member that has an Order.
        /// </summary>
        [DataMember( Name = "alias", IsRequired = false )]
        [TextEditor(Label = "Alias Name", DefaultValue = "", Hidden = true )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ADMIN)]
        public string Alias { get; set; } = "";

        /// <summary>
        /// The initializer and the editor default are both PauseAfterAnalyzingCurrentBatch; per the
        /// help text, the other mode starts the next batch automatically instead of pausing.
        /// </summary>
        [DataMember( IsRequired = false, Order = 34 )]
        [JsonConfEditor(Label = "Processing Mode", DefaultValue = ExecutionModeType.PauseAfterAnalyzingCurrentBatch, HelpText = "This setting defines the default processing mode when processing is (re)started. \r\nDepending on the mode, analysis is either continued indefinitely and processing the next batch is started automatically (if new or modified objects are available ), or processing is automatically paused after finishing the analysis of the current batch.", ShowWhen = ".parent._children{ .key == 'scenario' && .value != 'None' }" )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ADMIN)]
        public ExecutionModeType ExecutionMode { get; set; } = ExecutionModeType.PauseAfterAnalyzingCurrentBatch;

        /// <summary>
        /// Hidden from the editor; as a uint it cannot hold a negative size, and it starts at
        /// DefaultBatchSize, which is 20.
        /// </summary>
        [DataMember(IsRequired = false)]
        [JsonConfEditor(Label = "Approximate Batch Size", Hidden = true, HelpText = "This setting defines the approximate number of objects processed in a batch.\r\nThe smallest specific batch size is established by the implementation technology and is around 20 items.", DefaultValue = DefaultBatchSize )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ADMIN)]
        public uint BatchSize { get; set; } = DefaultBatchSize;
        #endregion
        #region Special hidden properties - set by code
        /// <summary>
        /// Hidden and grouped with the values that code sets rather than users; the trigger time is
        /// kept as plain text, not as a parsed time.
        /// </summary>
        [DataMember( Name = "scheduledPauseTriggerTime", IsRequired = false )]
        [TextEditor( Label = "Scheduled Pause Trigger Time", DefaultValue = "", IsRequired = false, Hidden = true )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ADMIN)]
        public string ScheduledPauseTriggerTime { get; set; } = "";

        /// <summary>
        /// The value 8 is set both as the editor default and as the initializer, so a new object
        /// and the editor agree.
        /// </summary>
        [DataMember( Name = "scheduledPauseTriggerDuration", IsRequired = false )]
        [TextEditor( Label = "Scheduled Pause Trigger Duration", DefaultValue = 8, IsRequired = false, Hidden = true )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ADMIN)]
        public uint ScheduledPauseTriggerDuration { get; set; } = 8;
        #endregion
        #endregion

        /// <summary>
        /// Shown for every scenario except None; TargetConfiguration below exposes this same object
        /// through the ITargetConfiguration interface.
        /// </summary>
        [DataMember( Name = "targetConfiguration", IsRequired = false, Order = 37 )]
        [JsonConfEditor(Label = "Target Repository", ShowWhen = ".parent._children{ .key == 'scenario' && .value != 'None' }", HelpText = "Specify if this vault should be analyzed, and which external repositories should be analyzed, if any.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ADMIN)]
        public TargetConfiguration DiscoveryTargetConfiguration { get; set; } = new TargetConfiguration();

        /// <summary>
        /// Has no setter and returns the current DiscoveryTargetConfiguration each time, so it
        /// never goes stale; with no DataMember, the data contract does not write the target
        /// settings a second time.
        /// </summary>
        [JsonIgnore]
        [MFSkip]
        public ITargetConfiguration TargetConfiguration => DiscoveryTargetConfiguration;

        /// <summary>
        /// Backing field for DashboardMessageQueueLength, which starts at
        /// DefaultDashboardMsgQueueLength, which is 50.
        /// </summary>
        private uint dashboardMsgQueueLength = DefaultDashboardMsgQueueLength;

        /// <summary>
        /// Internal constant, used both to start the backing field above and as the editor default
        /// of the queue length property.
        /// </summary>
        internal const uint DefaultDashboardMsgQueueLength = 50;

        /// <summary>
        /// The stored key is dashboardLogsThisAppOnly, not the property name, so stored JSON must
        /// use that key for this value to be read.
        /// </summary>
        [DataMember( Name = "dashboardLogsThisAppOnly")]
        [JsonConfIntegerEditor(Hidden = true, IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ADMIN)]
        public bool DashboardLogsAreFromThisAppOnly { get; set; } = true;

        /// <summary>
        /// The editor allows 1 to 20 with a default of 5; these limits are attributes only, so code
        /// that assigns the property directly is not held to them.
        /// </summary>
        [DataMember( Name = "backgroundTaskConcurrency", IsRequired = false )]
        [JsonConfIntegerEditor(Label = "Max concurrency.", Hidden = true, Min = 1, Max = 20, HelpText = "The maximum number of background tasks that can be run concurrently.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ADMIN)]
        public uint BackgroundTaskConcurrency { get; set; } = 5;

        /// <summary>
        /// Same pattern as the concurrency setting: 1 to 100 in the editor and a default of 5,
        /// counting analysis objects per background task batch.
        /// </summary>
        [DataMember( Name = "analyzeBatchSize", IsRequired = false )]
        [JsonConfIntegerEditor(Label = "Analyze batch size.", Hidden = true, Min = 1, Max = 100, HelpText = "The maximum number of analysis objects in one background task batch.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ADMIN)]
        public uint AnalyzeBatchSize { get; set; } = 5;

        /// <summary>
        /// Shown only for the Custom scenario; Order 100 places it with the scenario settings
        /// blocks at the end of the serialized order.
        /// </summary>
        [DataMember( Name = "customConfiguration", IsRequired = false, Order = 100 )]
        [JsonConfEditor(Label = "Custom Settings (Advanced)", ShowWhen = ".parent._children{ .key == 'scenario' && .value == 'Custom' }", HelpText = "Advanced custom configuration settings.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ADMIN)]
        public CustomConfiguration CustomConfiguration { get; set; } = new CustomConfiguration();

        #region Scenario definitions
        /// <summary>
        /// Order 5 makes this the first ordered member. Its key, scenario, is the one every
        /// ShowWhen rule and the cleanup method read.
        /// </summary>
        [DataMember( Name = "scenario", IsRequired = false, Order = 5 )]
        [JsonConfEditor(Label = "Type of Discovery", DefaultValue = BatchScenarioType.ScenarioType.None, HelpText= "Here you can select configuration for a predefined discovery.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ADMIN)]
        public BatchScenarioType.ScenarioType Scenario
        {
            // Reads through BatchScenarioType, so this value and that object cannot disagree.
            get => BatchScenarioType.ScenarioTypeSelection;
            // Each assignment builds a new BatchScenarioType instead of changing the old one, so a
            // reference still held to the earlier object keeps the earlier selection.
            set => BatchScenarioType = new BatchScenarioType( value );
        }

        /// <summary>
        /// Off by default; the cleanup method below prunes the JSON only when this key is present
        /// and true.
        /// </summary>
        [DataMember( Name = "enabled", IsRequired = false, Order = 33 )]
        [JsonConfEditor(Label = "Enabled", DefaultValue = false, ShowWhen = ".parent._children{ .key == 'scenario' && .value != 'None' }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ADMIN)]
        public bool Enabled { get; set; } = false;

        /// <summary>
        /// Shown for every scenario except None; per the help text, it lets a class change stand
        /// even when required properties are left empty.
        /// </summary>
        [DataMember( Name = "allowIncompleteMetadata", IsRequired = false, Order = 35 )]
        [JsonConfEditor(Label = "Allow Incomplete Metadata", DefaultValue = false, HelpText = "If this is set to Yes, the service can change the object's class even when this causes the metadata to have empty values for required properties. Normally, metadata changes cannot be saved if properties that are required do not have a value. If the service causes an object to have these empty values, a user must enter the values the next time they edit the object metadata.", ShowWhen = ".parent._children{ .key == 'scenario' && .value != 'None' }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ADMIN)]
        public bool AllowIncompleteMetadata { get; set; } = false;

        /// <summary>
        /// Carries no ShowWhen rule, unlike its neighbours, and applies only to managed external
        /// objects, as the help text states.
        /// </summary>
        [DataMember( Name = "overwriteValues", Order = 36 )]
        [JsonConfEditor(Label = "Overwrite Existing Property Values", DefaultValue = false, HelpText = "This setting has an effect only on managed objects (external repository objects that have M-Files metadata). If this is set to \"Yes\", Discovery overwrites existing property values of objects in the vault, unless the new and existing value are identical.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ADMIN)]
        public bool OverwriteValues { get; set; } = false;

        /// <summary>
        /// Each scenario pairs a description shown only while it is selected with a settings block
        /// whose key is scenario plus the scenario name; the cleanup method relies on that key
        /// naming.
        /// </summary>
        [DataMember( Name = "descriptionForAutoClassification", IsRequired = false, Order = 35 )]
        [MultilineTextEditor(Label = "Description", HelpText = "Classify documents from external repositories and automatically set metadata. The document classes of interest are identified by referring to the classes currently available in the vault. This application assumes that the M-Files Smart Classifier with the trained, default vault document classification model (for the \"Classes\" value list) is available.", DefaultValue = "Classify documents from external repositories and automatically set metadata. The document classes of interest are identified by referring to the classes currently available in the vault. This application assumes that the M-Files Smart Classifier with the trained, default vault document classification model (for the \"Classes\" value list) is available.", ShowWhen = ".parent._children{ .key == 'scenario' && .value == 'AutoClassification' }", MaxRowHeight = 5 )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ADMIN)]
        public string DescriptionForAutoClassification { get; set; } = "Classify documents from external repositories and automatically set metadata. The document classes of interest are identified by referring to the classes currently available in the vault. This application assumes that the M-Files Smart Classifier with the trained, default vault document classification model (for the \"Classes\" value list) is available.";

        /// <summary>
        /// Its key contains AutoClassification, so cleanup keeps this block only while that
        /// scenario is selected. DiscoveryActor passes it to
        /// AutoClassificationScenarioConfiguration.FilterSuggestions.
        /// </summary>
        [DataMember( Name = "scenarioAutoClassificationConfiguration", IsRequired = false, Order = 100 )]
        [JsonConfEditor(Label = "Discovery Settings", ShowWhen = ".parent._children{ .key == 'scenario' && .value == 'AutoClassification' }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ADMIN)]
        public Scenarios.AutoClassificationScenarioConfiguration ScenarioAutoClassificationConfiguration { get; set; } = new Scenarios.AutoClassificationScenarioConfiguration();

        /// <summary>
        /// Shown only while PiiAnalysis is selected; the initializer and the editor default hold
        /// the same text.
        /// </summary>
        [DataMember( Name = "descriptionForPiiAnalysis", IsRequired = false, Order = 35 )]
        [MultilineTextEditor(Label = "Description", HelpText = "This type of discovery finds Personally Identifiable Information (PII) and automatically sets metadata. Analysis is based on looking for national identification numbers (for persons) and similar information. This type of discovery requires M-Files Information Extractor to be installed.", DefaultValue = "This type of discovery finds Personally Identifiable Information (PII) and automatically sets metadata. Analysis is based on looking for national identification numbers (for persons) and similar information. This type of discovery requires M-Files Information Extractor to be installed.", ShowWhen = ".parent._children{ .key == 'scenario' && .value == 'PiiAnalysis' }", MaxRowHeight = 5 )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ADMIN)]
        public string DescriptionForPiiAnalysis { get; set; } = "This type of discovery finds Personally Identifiable Information (PII) and automatically sets metadata. Analysis is based on looking for national identification numbers (for persons) and similar information. This type of discovery requires M-Files Information Extractor to be installed.";

        /// <summary>
        /// DiscoveryActor's suggestion filter has no case for PiiAnalysis, so it takes the default
        /// branch and returns the result unfiltered.
        /// </summary>
        [DataMember( Name = "scenarioPiiAnalysisConfiguration", IsRequired = false, Order = 100 )]
        [JsonConfEditor(Label = "Discovery Settings", ShowWhen = ".parent._children{ .key == 'scenario' && .value == 'PiiAnalysis' }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ADMIN)]
        public Scenarios.PiiAnalysisScenarioConfiguration ScenarioPiiAnalysisConfiguration { get; set; } = new Scenarios.PiiAnalysisScenarioConfiguration();

        [DataMember( Name = "descriptionForCategorizationByPhrases", IsRequired = false, Order = 35 )]
        [MultilineTextEditor(Label = "Description", HelpText = "This type of discovery identifies special categories of documents and automatically sets metadata. The identification process is based on literal or regular expression matching. This type of discovery has no dependencies.", DefaultValue = "This type of discovery identifies special categories of documents and automatically sets metadata. The identification process is based on literal or regular expression matching. This type of discovery has no dependencies.", ShowWhen = ".parent._children{ .key == 'scenario' && .value == 'CategorizationByPhrases' }", MaxRowHeight = 5 )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ADMIN)]
        public string DescriptionForCategorizationByPhrases { get; set; } = "This type of discovery identifies special categories of documents and automatically sets metadata. The identification process is based on literal or regular expression matching. This type of discovery has no dependencies.";

        /// <summary>
        /// When filtering, DiscoveryActor does not read this block for this scenario and filters by
        /// confidence with AcceptAnyConfidence instead.
        /// </summary>
        [DataMember( Name = "scenarioCategorizationByPhrasesConfiguration", IsRequired = false, Order = 100 )]
        [JsonConfEditor(Label = "Discovery Settings", ShowWhen = ".parent._children{ .key == 'scenario' && .value == 'CategorizationByPhrases' }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ADMIN)]
        public Scenarios.CategorizationByPhrasesScenarioConfiguration ScenarioCategorizationByPhrasesConfiguration { get; set; } = new Scenarios.CategorizationByPhrasesScenarioConfiguration();

        [DataMember( Name = "descriptionForExtractMetadata", IsRequired = false, Order = 35 )]
        [MultilineTextEditor(Label = "Description", HelpText = "Use the selected applications to automatically add metadata based on extracted document content.", DefaultValue = "Use the selected applications to automatically add metadata based on extracted document content.", ShowWhen = ".parent._children{ .key == 'scenario' && .value == 'ExtractMetadata' }", MaxRowHeight = 5 )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ADMIN)]
        public string DescriptionForExtractMetadata { get; set; } = "Use the selected applications to automatically add metadata based on extracted document content.";

        /// <summary>
        /// DiscoveryActor passes this block to
        /// ExtractMetadataScenarioConfiguration.FilterSuggestions when ExtractMetadata is selected.
        /// </summary>
        [DataMember( Name = "scenarioExtractMetadataConfiguration", IsRequired = false, Order = 100 )]
        [JsonConfEditor(Label = "Discovery Settings", ShowWhen = ".parent._children{ .key == 'scenario' && .value == 'ExtractMetadata' }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ADMIN)]
        public ExtractMetadataScenarioConfiguration ScenarioExtractMetadataConfiguration { get; set; } = new ExtractMetadataScenarioConfiguration();
        #endregion

        /// <summary>
        /// Clean up function that deletes all inactive scenario configurations in the deserialized json.
        /// To enable easier handling of certain UI logic in the json creator (.ias)
        /// non-relevant scenario configurations are deleted before the config is saved.
        /// </summary>
        /// <param name="inputs"></param>
        /// <returns></returns>
        public static Dictionary<string, object> CleanupDiscoveryConfigIfNecessary(Dictionary<string, object> inputs)
        {
            // Returns the dictionary unchanged when it is null, lacks a text entry, or that entry
            // is an empty string or not a string at all, since the as cast then yields null.
            if (inputs == null || !inputs.ContainsKey("text") || string.IsNullOrEmpty(inputs["text"] as string))
            {
                return inputs;
            }

            // JObject.Parse throws on malformed text or on JSON that is an array or a scalar
            // rather than an object; nothing here catches that, so the exception reaches the
            // caller.
            var o = JObject.Parse( inputs["text"] as string);

            // First check if config says Enabled: True
            var isEnabled = o.ContainsKey("enabled") && ( o as JToken ).Value<bool>( "enabled" );
            // A disabled instance, or one with no enabled key, keeps its text as it was, so
            // inactive scenario blocks survive while the instance is off.
            if ( !isEnabled )
            {
                return inputs;
            }

            // Checks which scenario is active in the scenario selector
            var currentScenario = (o as JToken).Value<string>("scenario");

            // Get the names of all json-fields in the config
            List<string> keysToDelete = new List<string>();
            // Example: with scenario AutoClassification, scenarioPiiAnalysisConfiguration is
            // collected. scenarioAutoClassificationConfiguration stays because it contains the
            // name, and scenario itself stays because it is no longer than the prefix.
            foreach (var prop in o.Properties())
            {
                // Scenario configs are specified as "scenarioScenarioName" in the C# json-model,
                // where "ScenarioName" will be erased if it is unrelated to the current scenario
                if (prop.Name.Length > "scenario".Length && prop.Name.StartsWith("scenario") && !prop.Name.Contains(currentScenario))
                {
                    // Only keys are gathered here; the JObject is left unchanged until enumeration
                    // of its properties is complete.
                    keysToDelete.Add(prop.Name);
                }
            }

            // Erase the keys that were collected in the search
            foreach (var key in keysToDelete)
            {
                // Removal happens in this second loop because removing properties while
                // enumerating Properties could break that enumeration.
                o.Remove(key);
            }

            // Replace the config text with a cleaned up version
            inputs["text"] = o.ToString();
            // The same dictionary instance comes back with its text entry overwritten, so the
            // caller's dictionary is changed in place.
            return inputs;
        }

        /// <summary>
        /// The getter and setter pass straight through to the field, so the editor range of 1 to
        /// 1000 is not enforced when code sets the value.
        /// </summary>
        [DataMember( Name = "dashboardMessageQueueLength", IsRequired = false )]
        [JsonConfIntegerEditor(Label = "Sets the dashboard message queue length", Hidden = true, DefaultValue = DefaultDashboardMsgQueueLength, Min = 1, Max = 1000, HelpText = "The number of log messages to show on the dashboard.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ADMIN)]
        public uint DashboardMessageQueueLength
        {
            get => dashboardMsgQueueLength;
            set => dashboardMsgQueueLength = value;
        }

        /// <summary>
        /// Has no initializer, so it is false by default, matching the editor default; per the help
        /// text, an inverted rule needs this on to match a file without text.
        /// </summary>
        [DataMember(Name = "processEmptyFiles", IsRequired = false)]
        [JsonConfEditor(Label = "Process Files With Empty Text Content.", DefaultValue = false, HelpText = "Indicates whether files belonging to an object should be analyzed even when no text content can be extracted from them, for example a scanned document with no OCR layer. When disabled, such files are skipped. Enable this to have rules evaluated against empty content, which is required for an inverted rule to match a file that holds no text.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ADMIN)]
        public bool ProcessEmptyFiles { get; set; }

        /// <summary>
        /// Also false by default and hidden from the editor.
        /// </summary>
        [DataMember( Name = "showMetricLogs", IsRequired = false )]
        [JsonConfEditor(Label = "Whether to show metric logs.", Hidden = true, DefaultValue = false, HelpText = "Whether to show metric logs.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ADMIN)]
        public bool ShowMetricLogs { get; set; }

        /// <summary>
        /// No Name is given, so the stored key is the property name MonitoringInterval, unlike the
        /// camel-case keys used for most members.
        /// </summary>
        [DataMember( IsRequired = false )]
        [TextEditor( Label = "Monitoring interval in minutes", DefaultValue = 2, IsRequired = false, Hidden = true )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ADMIN)]
        public int MonitoringInterval { get; set; }

        /// <summary>
        /// Has no initializer, so this stays null until it is set or read from stored data, and
        /// InstanceLogConfig then returns that null too.
        /// </summary>
        [DataMember( Name = "logConfig", IsRequired = false, Order = 38 )]
        [SolviVio.Configuration.JsonConfEditor(Label = "Logging", HelpText = "The configuration to use for logging.", IsRequired = false, Hidden= false )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.ADMIN)]
        public DiscoveryInstanceLoggingConfiguration LogConfig { get; set; }

        /// <summary>
        /// Returns the same LogConfig value as a MultiInstanceNLogConfiguration, which compiles
        /// only because DiscoveryInstanceLoggingConfiguration converts implicitly to that type.
        /// </summary>
        public MultiInstanceNLogConfiguration InstanceLogConfig => LogConfig;
    }
}
