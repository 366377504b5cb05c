using System.Runtime.Serialization;
using System.ComponentModel;
using SolviVio.Configuration;
using SolviVio.Core;
using System;
using System.Text;
using CyviRel.SimpleLog;
using CyviRel.ExternalConnectors.Libs.FlaggedFeatures;
using System.Collections.Generic;
using CyviRel.Extensibility.Terminologies;
using MFilesAPI;
using CyviRel.SmartMetadata.Properties;

namespace CyviRel.SmartMetadata.Configuration
{
    /// <summary>
    /// Configuration for the app.
    /// </summary>
    [DataContract]
    [JsonConfEditor]
    public class MetadataPredictorConfiguration
    {
        /// <summary>
        /// Reads the embedded default configuration document from the resources and returns it as
        /// UTF-8 text.
        /// </summary>
        internal static string GetDefaultConfiguration()
        {
            try
            {
                // The resource holds raw bytes, so it must be decoded before callers can parse it
                // as configuration text.
                byte[] result = Resources.default_config;
                return Encoding.UTF8.GetString(result);
            }
            catch (Exception e)
            {
                // Any failure while reading or decoding is rethrown as one plain Exception whose
                // message carries the full text of the original exception, so the cause survives
                // even where only the message is logged.
                throw new Exception("M-Files Smart Metadata: Could not load the default configuration. " + e.ToString());
            }
        }

        /// <summary>
        /// Builds the version headers for calls to the cloud service. A new dictionary is created
        /// on every call, so callers may add to it without changing what later calls get.
        /// </summary>
        internal static Dictionary<string, string> GetHeaders()
        {
            Dictionary<string, string> returnValue = new Dictionary<string, string>();
            // The values come straight from static members of MetadataPredictorApplication. If
            // those members have not been set yet, the header value is whatever they hold at that
            // moment, possibly null.
            returnValue.Add("MF-Server-Version", MetadataPredictorApplication.ServerVersion);
            returnValue.Add("MF-Vault-App-Version", MetadataPredictorApplication.VaultAppVersion);
            // Dictionary.Add throws on a duplicate key, so every header name added here must stay
            // unique.
            return returnValue;
        }

        /// <summary>
        /// The Endpoint of the metadata predictor cloud service.
        /// </summary>
        [JsonConfEditor(Label="Metadata Predictor Service URI", DefaultValue="https://westeurope.ai.service.example", HelpText="The URI of the server running the Metadata Predictor service.", IsRequired=true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [DataMember(Name = "endpoint")]
        public string Endpoint { get; set; } = "https://westeurope.ai.service.example";

        /// <summary>
        /// The Port of the metadata predictor cloud service.
        /// </summary>
        [JsonConfEditor(Label="Metadata Predictor Service port", DefaultValue="443", Hidden = true, HelpText="The port of the Metadata Predictor service.", IsRequired=false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [DataMember(Name = "port")]
        public int Port { get; set; } = 443;

        /// <summary>
        /// The API key.
        /// </summary>
        [JsonConfEditor(Label="API Key", IsRequired=false, HelpText="The API key for the Metadata Predictor Cloud Service.")]
        [Security(IsPassword = true, ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [DataMember(Name = "apiKey")]
        public string ApiKey { get; set; } = null;

        /// <summary>
        /// The property for which classification suggestions are provided.
        /// </summary>
        [JsonConfEditor(Label="Classification Property",TypeEditor="MFPropertyDefReference", IsRequired = true, Hidden=false, HelpText="The single-select value list based property for which to provide the classification suggestions. In most cases, the \"Class\" property should be used. If any other property is used, it should be based on a value list with relatively few items.")]
        [MFPropertyDef(ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocument, Datatypes = new[] { MFDataType.MFDatatypeLookup }, AllowEmpty = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [Feature("V56766_SmartMetadataAnyClassificationProperty")]
        [DataMember(Name = "classProperty")]
        public MFIdentifier ClassificationProperty { get; set; } = null;

        /// <summary>
        /// Optimization strategy.
        /// </summary>
        public enum OptimizationStrategy
        {
            /// <summary>
            /// The labels on these members are what administrators see in the editor. The numeric
            /// values are what gets serialized, so renumbering a member would change the meaning of
            /// configurations already saved.
            /// </summary>
            [JsonConfEditor(Label = "Balance between accuracy and offering more suggestions")]
            Balanced = 0,
            /// <summary>
            /// Precision maps to "Favor accuracy" and is stored as 1.
            /// </summary>
            [JsonConfEditor(Label = "Favor accuracy")]
            Precision = 1,
            /// <summary>
            /// Recall maps to "Favor more suggestions" and is stored as 2.
            /// </summary>
            [JsonConfEditor(Label = "Favor more suggestions")]
            Recall = 2,
        }

        /// <summary>
        /// Optimization strategy and confidence for displaying suggestions.
        /// </summary>
        [JsonConfEditor(Label = "Suggestion Correctness", DefaultValue = OptimizationStrategy.Balanced, HelpText = "Select one of these options: \nBalance between accuracy and more suggestions: In situations where absolute correctness is not critical, and it is important not to miss any values, a balance is often a satisfactory compromise.\nFavor accuracy: Focus M-Files Smart Metadata to only provide suggestions when it is most confident in being correct. With this, it may sometimes not offer a suggestion at all.\nFavor more suggestions: Allow M-Files Smart Metadata to offer more suggestions, including those where it is less confident in being correct. With this, Smart Metadata is more likely to provide at least one suggestion, however it becomes less likely that some of those suggestions are correct.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [DataMember(Name = "optimizationStrategy", IsRequired = false)]
        public OptimizationStrategy Strategy { get; set; } = OptimizationStrategy.Balanced;

        /// <summary>
        /// Override of the minimum confidence [0-1] for selecting and showing a suggestion.
        /// </summary>
        [JsonConfFloatEditor
        (
            Label="Minimum Suggestion Confidence",
            Min = 0,
            Max = 1,
            Hidden = true,
			//Only show message if there are no default MinSuggestionConfidence
			ShowWhen = ".parent._children{.key == 'minimumSuggestionConfidence' && ( .value || .value === '' ||.value === false || .value === 0 || .value.length === 0 ) }",
            IsRequired = false
        )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [DataMember(Name = "minimumSuggestionConfidence")]
        public double? MinimumSuggestionConfidence { get; set; } = null;

        /// <summary>
        /// The default configuration to use for classification.
        /// </summary>
        [JsonConfEditor(Label="Default Classifier Configuration", HelpText="The configuration to use for classification.  Can be overridden by individual property settings.", Hidden = true,
            //Only show message if there are no config json
            ShowWhen = ".parent._children{.key == 'defaultClassifierConfiguration' && ( .value || .value === '' ||.value === false || .value === 0 || .value.length === 0 ) }",
            IsRequired = false
        )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [DataMember(Name = "defaultClassifierConfiguration")]
        public ClassifierConfiguration DefaultClassifierConfiguration { get; set; } = null;

        /// <summary>
        /// Length of the dashboard message queue.
        /// </summary>
        [JsonConfIntegerEditor(Hidden = true, DefaultValue = 50, IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [DataMember(Name = "dashboardMsgQueueLength")]
        public uint DashboardMsgQueueLength { get; set; } = 50;

        /// <summary>
        /// Defines how to interpret a date format.
        /// </summary>
        public enum DefaultDayMonthDateOrder
        {
            /// <summary>
            /// The date order is undefined.
            /// </summary>
            [JsonConfEditor(Label = "No interpretation ")] 
            Undefined = 0,

            /// <summary>
            /// Day comes before month (for example, dd/mm).
            /// </summary>
            [JsonConfEditor(Label = "Day before month ")] 
            DayBeforeMonth = 1,

            /// <summary>
            /// Month comes before day (for example, mm/dd).
            /// </summary>
            [JsonConfEditor(Label = "Month before day")] 
            MonthBeforeDay = 2
        }

        /// <summary>
        /// The default day and month ordering to use (00/00/0000).
        /// </summary>
        [JsonConfEditor(Label = "Date Format Interpretation", Hidden = true, DefaultValue = DefaultDayMonthDateOrder.Undefined, 
            HelpText = "A fallback option for specifying how to interpret ambiguous dates, such as 10/12/2019, where \"10\" may refer either to the tenth day or October.\n\nIf the analyzed content includes unambiguous dates, such as 9/28/2018, the service automatically uses that information for interpreting other similarly formatted dates. Otherwise, it uses the value of this setting for interpreting any ambiguous dates.\n\nNo interpretation: The setting is not in use and therefore does not affect the metadata suggestions.\nDay before month: In ambiguous cases, the service assumes that the day precedes the month.\nMonth before day: In ambiguous cases, the service assumes that the month precedes the day.", 
            ShowWhen = ".parent._children{.key == 'defaultDateFormat' && ( .value || .value === '' ||.value === false || .value === 0 || .value.length === 0 ) }"
            )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [DataMember(Name = "defaultDateFormat", IsRequired = false)]
        public DefaultDayMonthDateOrder DefaultDateFormat { get; set; } = DefaultDayMonthDateOrder.Undefined;

        
        /// <summary>
        /// Gets or sets a URI of the server that hosts the project's public keys.
        /// </summary>
        [JsonConfEditor(Label = "AI Key Server URI", Hidden = true, DefaultValue = @"https://keyserver.service.example", HelpText = "The URI of the M-Files AI Public Key Server.", IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [DataMember(Name = "keyServer")]
        public string KeyServer { get; set; } = @"https://keyserver.service.example";

        /// <summary>
        /// Gets or sets the key name.
        /// </summary>
        [JsonConfEditor(Label = "AI Service Key Names", IsRequired = false, Hidden = true, HelpText="The names of the service's Public Key [metatdata predictor, matcher ].")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [DataMember(Name = "keyName")]
        public string[] KeyName { get; set; } = new string[]
        {
            "mf-ai-metadatapredictor-service",
            "mf-ai-matcher-service"
        };

        /// <summary>
        /// The Client Id for use downloading public keys from key server.
        /// </summary>
        [JsonConfEditor(Label = "AI Client ID", IsRequired = false, Hidden = true, HelpText="The Client Id for accessing the M-Files Public Keys.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [DataMember(Name = "keyClientId")]
        public string KeyClientId { get; set; } = "<client-id>";

        /// <summary>
        /// The Client secret for use downloading public keys from key server.
        /// </summary>
        [JsonConfEditor(Label = "AI Client Secret", IsRequired = false, Hidden = true, HelpText="The Secret for accessing the M-Files Public Keys.")]
        [Security(IsPassword = true, ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [DataMember(Name = "keyClientSecret")]
        public string KeyClientSecret { get; set; }= "<client-secret>";

        /// <summary>
        /// The Client tenant id for use downloading public keys from key server.
        /// </summary>
        [JsonConfEditor(Label = "AI Client Tenant ID", IsRequired = false, Hidden = true, HelpText="The Tenant Id for accessing the M-Files Public Keys.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [DataMember(Name = "keyTenantId")]
        public string KeyTenantId { get; set; } = "<tenant-id>";

        /// <summary>
        /// The HTTP timeout for calls to the cloud service.
        /// </summary>
        [JsonConfIntegerEditor(Label = "HTTP Timeout", HelpText="HTTP Timeout for calls to the cloud service.", DefaultValue = 60*10, Hidden=true, Min=0, IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [DataMember(Name = "httpTimeout")]
        public uint HttpTimeout { get; set; } = 60;

        /// <summary>
        /// Configuration for the value list synchronizer.
        /// </summary>
        [JsonConfEditor(Label="Value List Synchronizer Configuration", HelpText="The configuration to use for the value list synchronizer.", Hidden = true, 
            //Only show message if there are no config json
            ShowWhen = ".parent._children{.key == 'valueListSyncConfig' && ( .value || .value === '' ||.value === false || .value === 0 || .value.length === 0 ) }",
            IsRequired = false
        )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [DataMember(Name = "valueListSyncConfig")]
        public ValueListSyncConfiguration ValueListSyncConfig { get; set; } = new ValueListSyncConfiguration();

        /// <summary>
        /// Additional properties that can be used for value list suggestions.
        /// </summary>
        [JsonConfEditor(Label = "Additional Property Configurations", ChildName = "Property Configuration", IsRequired = false)]
        [Security (ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [DataMember(Name = "additionalPropertyConfigurations", IsRequired = false)]
        public List<AdditionalPropertyConfiguration> AdditionalPropertyConfigurations { get; set; } = new List<AdditionalPropertyConfiguration>();


        /// <summary>
        /// Configuration for logging.
        /// </summary>
        [JsonConfEditor(Label = "Logging",HelpText="The configuration to use for logging.", Hidden=true, 
        //Only show message if there are no default config json
        ShowWhen = ".parent._children{.key == 'logConfig' && ( .value || .value === '' ||.value === false || .value === 0 || .value.length === 0 ) }",
        IsRequired = false
        )]
        [Security(ChangeBy =SecurityAttribute.UserLevel.SystemAdministrator)]
        [DataMember(Name ="logConfig")]
        public LoggingConfiguration LoggingConfiguration { get; set; } = new LoggingConfiguration();

        /// <summary>
        /// Maximum number of failed status requests in dashboard lasts.
        /// </summary>
        [JsonConfIntegerEditor(Hidden = true, DefaultValue = 100, Min = 1, Max = 500, IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [DataMember(Name = "dashboardStatusLimit")]
        public uint DashboardStatusLimit { get; set; } = 100;
    }

    /// <summary>
    /// Settings for building and matching value list patterns. The configuration above holds one
    /// instance of this, created by default, so the property is not null unless the stored
    /// configuration sets it to null.
    /// </summary>
    [DataContract]
    [JsonConfEditor]
    public class ValueListSyncConfiguration
    {
        /// <summary>
        /// The endpoint of the matcher service.
        /// </summary>
        [JsonConfEditor(Label = "Matcher Training Service URI", HelpText="The URI of the server running the Matcher service.",IsRequired=false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [DataMember(Name = "matcherEndpoint")]
        public string MatcherEndpoint { get; set; }

        /// <summary>
        /// Minimum "days since last usage" for value list item to be considered for matching patterns.
        /// </summary>
        [JsonConfIntegerEditor(Label = "Minimum Days Since Last Usage", DefaultValue = 0)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [DataMember(Name = "minDaysSinceUsage", IsRequired = false)]
        public int MinDaysSinceUsage { get; set; } = 0;

        /// <summary>
        /// The time between updates of matching patterns in minutes.
        /// </summary>
        [JsonConfIntegerEditor(Label = "Interval in Minutes Between Metadata Rereading Cycles", DefaultValue = 1440, Min = 1)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [DataMember(Name = "updateTimeInterval", IsRequired = false)]
        public int UpdateTimeInterval { get; set; } = 1440;

        /// <summary>
        /// The maximum number of matching patterns to use for training.
        /// </summary>
        [JsonConfIntegerEditor(Label = "Maximum Number of Matching Patterns", Min = 1000, DefaultValue = 200000, HelpText = "The maximum number of patterns to use for training. For reference, 200,000 patterns require about 1 GB of memory.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [DataMember(Name = "maxNumberOfPatterns", IsRequired = false)]
        public uint MaxNumberOfPatterns { get; set; } = 200000;

        /// <summary>
        /// If matches are case sensitive.
        /// </summary>
        [JsonConfEditor(Label = "Case-Sensitive Match", DefaultValue = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [DataMember(Name = "enableCaseSensitiveMatch", IsRequired = false)]
        public bool EnableCaseSensitiveMatch { get; set; } = true;

        /// <summary>
        /// Characters to exclude when matching. E.g. if 'M-Files' is in the learning set "-" is ignored.
        /// </summary>
        [JsonConfEditor(Label = "Exclude Characters (whitelist)", IsRequired = false, HelpText = "List of characters to be excluded when matching. Each character represents the character to exclude (no separators). E.g. if choosing to ignore \"-\" (without quotation marks), then M-Files and CyviRel would be equivalent.", DefaultValue="")] 
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [DataMember(Name = "characterWhiteList")]
        public HashSet<char> CharacterWhiteList { get; set; } = new HashSet<char>();

        /// <summary>
        /// Minimum length of a matching token.
        /// </summary>
        [JsonConfIntegerEditor(Label = "Minimum Length of Matched Token", DefaultValue = 4, Min = 1)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [DataMember(Name = "minPatternLength", IsRequired = false)]
        public int MinPatternLength { get; set; } = 4;

        /// <summary>
        /// Map properties to use in addition to 'Name or title' to match on to a specific terminology term.
        /// </summary>
        [JsonConfEditor(Label = "Additional Matching Properties", IsRequired = false, ChildName = "Property Set", HelpText = "Allows you to specify properties the values of which should be used in addition to that of the default \"Name or title\" for uniquely identifying objects.\n\nFor example: Let's say you have in your vault an object of the Product object type and it has \"Product ABC\"and \"1-23456-789-0\" as its \"Name or title\" and \"Product ID\" values, respectively. If you have defined the \"Product ID\" property of the Product objects to be taken into consideration via this setting, and the service finds that product ID in the document content, it generates the \"Product ABC\" suggestion.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [DataMember(Name = "additionalMatchingProperties", IsRequired = false)]
        public List<PropertyMatching> MatchOnProperties { get; set; } = new List<PropertyMatching>();

        /// <summary>
        /// One property entry in an additional matching rule. NameMember makes the editor show the
        /// stored "property" value as the entry's name.
        /// </summary>
        [DataContract]
        [JsonConfEditor(NameMember = "property", UseNonPublicMembers = true)]
        public class PropertyItem
        {
            /// <summary>
            /// Property to match on.
            /// </summary>
            [JsonConfEditor(Label = "Property", ChildName = "Property", TypeEditor ="MFPropertyDefReference")]
            [MFPropertyDef(ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocument, Datatypes = new[] { MFDataType.MFDatatypeText, MFDataType.MFDatatypeMultiLineText, MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup }, AllowEmpty = false)]
            [Security (ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
            [DataMember(Name="property", EmitDefaultValue = false)]
            public MFIdentifier Property { get; set; }
        }

        /// <summary>
        /// A matching rule for one object type ("term"). Each listed property is an alternative
        /// identifier of that type's objects; any one of them found in the content is enough to
        /// produce a suggestion.
        /// </summary>
        [DataContract]
        [JsonConfEditor(UseNonPublicMembers = true, ExtendsEditor = "Term", NameMember = "term")]
        public class PropertyMatching
        {
            /// <summary>
            /// The object type to match on.
            /// </summary>
            [JsonConfEditor(Label = "Object Type", TypeEditor = "TermOptions", HelpText = "Specify the object type to which you want this rule to apply.", IsRequired = true)]
            [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
            [DataMember(Name = "term", IsRequired = false)]
            public string Term { get; set; }

            /// <summary>
            /// Determines how the service handles duplicate identifiers.
            /// </summary>
            public enum MatchOnPropertiesDuplicatePolicy
            {
                /// <summary>
                /// Show duplicates.
                /// </summary>
                [JsonConfEditor(Label = "Show duplicates")] 
                ShowDuplicates = 0,

                /// <summary>
                /// Hide duplicates.
                /// </summary>
                [JsonConfEditor(Label = "Hide duplicates")]
                RemoveDuplicates = 1
            }

            /// <summary>
            /// Whether duplicates across this property are regarded as errors.
            /// </summary>
            [JsonConfEditor(Label = "Duplicate Handling", DefaultValue = MatchOnPropertiesDuplicatePolicy.ShowDuplicates, HelpText = "Specify how to handle duplicates, if found.\n\nShow duplicates: Show all suggestions. Hide duplicates: Suggestions are not generated based on objects that are identified via an identical property value.For instance, if you have specified \"Product ID\" as an additional matching property and there are two or more objects sharing the same \"Product ID\" value in your vault, the service does not provide metadata suggestions based on these objects.")]
            [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
            [DataMember(Name = "handleDuplicates", IsRequired = false)]
            public MatchOnPropertiesDuplicatePolicy HandleDuplicates { get; set; } = MatchOnPropertiesDuplicatePolicy.ShowDuplicates;

            /// <summary>
            /// The property name to match on.
            /// </summary>
            [JsonConfEditor(Label = "Properties", ChildName = "Property", HelpText = "Specify the properties the values of which you want to use for identifying this type of objects.\n\nMultiple properties are considered alternative ways of identifying the object. For example: Let's say you have in your vault a Product object with the name \"Product ABC\" and with the properties \"Alias\" and \"Product ID\" that have the values \"P-ABC\" and \"1-23456-789-0\", respectively. If you have specified \"Alias\" and \"Product ID\" as additional matching properties, and if the service finds either the phrase \"P-ABC\" or \"1-23456-789-0\" in the document content, it generates the \"Product ABC\" metadata suggestion.", IsRequired = true)]
            [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
            [DataMember(Name = "propertyList", IsRequired = false)]
            public List<PropertyItem> PropertyData { get; set; } = new List<PropertyItem>();

            /// <summary>
            /// Internal terminology values for a given term.
            /// </summary>
            [ValueSetter(Label = "Value Mappings", PropertyDefReferencePath= "", ShowWhen = ".parent._children{.key == 'instanceTerms' && .forceHidden == false }.parent._children{.key == 'term' && .term.hasInstanceTerms == true && .filterSet == true }")]
            [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
            [DataMember(Order = 5, Name = "instanceTerms", EmitDefaultValue = false)]
            internal List<TermMap> InstanceTermsData { get; set; } = new List<TermMap>();
            /// <summary>
            /// Returns a copy of the internal list, so callers that enumerate or change the result
            /// do not affect the serialized data. If InstanceTermsData has been set to null, the
            /// List constructor throws ArgumentNullException.
            /// </summary>
            public IEnumerable<TermMap> InstanceTerms { get => new List<TermMap>(this.InstanceTermsData); }
        }

        /// <summary>
        /// White listed characters to allow left of a pattern match.
        /// </summary>
        [JsonConfEditor(Label = "Left Boundary White List")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [DataMember(Name = "leftBoundaryWhiteList", IsRequired = false)]
        public HashSet<char> LeftBoundaryWhiteList { get; set; } = new HashSet<char>
        {
            //white space 
            ' ',
            //tab
            '\u0009',
            //single quote (e.g. ')
            '\'',
            //forward slash (e.g. /)
            '/',
            //back slash (e.g. \)
            '\\',
            //line break
            '\n',
            //carriage return
            '\r',
            //comma (e.g. ,)
            ',',
            //period (e.g. .)
            '.',
            //exclamation mark (e.g. !)
            '!',
            //question mark (e.g. ?)
            '?',
            //semicolon (e.g. ;)
            ';',
            //colon (e.g. :)
            ':',
            //quote (e.g. ")
            '"',
            //number (e.g. #)
            '#',
            //at (e.g. @)
            '@',
            //less than (e.g. <)
            '<',
            //underscore (e.g. _)
            '_',
            //opening parenthesis (e.g. ()
            '('
        };

        /// <summary>
        /// White listed characters to allow right of a pattern match.
        /// </summary>
        [JsonConfEditor(Label = "Right Boundary White List")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [DataMember(Name = "rightBoundaryWhiteList", IsRequired = false)]
        public HashSet<char> RightBoundaryWhiteList
        {
            // The getter and setter take no custom logic. Replacing the whole set drops every
            // default character below, so a replacement has to list all the boundaries it wants.
            get;
            // A match is only accepted when the character to its right is in this set. For
            // example, "Acme)" matches "Acme" because ')' is listed, but "Acme-" does not.
            set;
        } = new HashSet<char>
        {
            //space
            ' ',
            //quote (e.g. ')
            '\'',
            //forward slash (e.g. /)
            '/',
            //back slash (e.g. \)
            '\\',
            //line break (e.g. \n)
            '\n',
            //carriage return
            '\r',
            //comma (e.g. ,)
            ',',
            //period (e.g. .)
            '.',
            //exclamation mark (e.g. !)
            '!',
            //question mark (e.g. ?)
            '?',
            //semicolon (e.g. ;)
            ';',
            //colon (e.g. :)
            ':',
            //quote (e.g. ")
            '"',
            //number (e.g. #)
            '#',
            //@
            '@',
            //greater than (e.g. >)
            '>',
            //tab
            '\u0009',
            //underscore (e.g. _)
            '_',
            //closing parenthesis (e.g. ))
            ')'
        };
    }

}
