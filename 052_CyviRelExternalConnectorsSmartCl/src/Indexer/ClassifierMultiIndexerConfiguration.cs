/*
 * Holds the settings of one classifier indexer instance, which are serialized as a data contract
 * and edited in a JSON configuration editor. The editor attributes set each field's label,
 * default, visibility and system-administrator change level. Property initializers repeat the
 * editor defaults, so an instance built with new starts from the same values the editor shows. The
 * classification property is kept as an identifier and read back through a nullable ID. A default
 * configuration text comes from an embedded resource. Members with DataMember but no Order, such
 * as enabled and debugLog, are placed by the serializer's ordering rules for unordered members,
 * not by the Order values on the others.
 */
using System;
using System.Data;
using System.ComponentModel;
using System.Runtime.Serialization;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.IntelligenceServices.Declaration;
using CyviRel.ExternalConnectors.SmartClassifier.Logging;
using CyviRel.ExternalConnectors.SmartClassifier.Properties;
using SolviVio.Configuration;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Configuration.JsonEditor;
using MFilesAPI;

namespace CyviRel.ExternalConnectors.SmartClassifier.Indexer
{
    /// <summary>
    /// The application configuration.
    /// </summary>
    [Serializable]
    [DataContract]
    [JsonConfEditor(UseNonPublicMembers = true)]
    public class ClassifierMultiIndexerConfiguration
        :
            IIntelligenceComponentConfiguration,
            IInstanceConfiguration
    {
        /// <summary>
        /// Gets a default configuration.
        /// </summary>
        /// <returns></returns>
        internal static string GetDefaultConfiguration()
        {
            // Decodes the embedded resource bytes as UTF-8 text. Encoding.UTF8.GetString does not
            // strip a byte-order mark, so a resource saved with one would return text starting
            // with U+FEFF.
            return System.Text.Encoding.UTF8.GetString(Resources.indexer_default_config);
        }

        /// <summary>
        /// Classification approach related setting
        /// </summary>
        [JsonConfEditor(Label = "Enabled", DefaultValue = false, IsRequired = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [DataMember(Name = "enabled")]
        public bool Enabled { set; get; }

        /// <summary>
        /// The property to classify
        /// </summary>
        [JsonConfEditor(Label = "Classification Property", TypeEditor = "MFPropertyDefReference", IsRequired = true, HelpText = "The single-select value list based property for which to provide the classification suggestions. In most cases, the \"Class\" property should be used. If any other property is used, it should be based on a value list with relatively few items.")]
        [MFPropertyDef(Datatypes = new MFDataType[] { MFDataType.MFDatatypeLookup }, ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocument, AllowEmpty = false)]
        [DataMember(Name = "property", Order = 3)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        internal MFIdentifier PropertyData { get; set; }

        /// <summary>
        /// The property to classify
        /// </summary>
        public int? PropertyDefId
        {
            // Read-only and without a DataMember attribute, so it is derived from PropertyData
            // each time and is never serialized itself.
            get
            {
                // Yields null when MFIdentifier.IsNullOrUnresolved reports true for PropertyData,
                // otherwise its ID. Callers must check HasValue before use, since an unresolved
                // reference gives no usable ID.
                return MFIdentifier.IsNullOrUnresolved(this.PropertyData) ? null : new int?(PropertyData.ID);
            }
        }
        
        /// <summary>
        /// The API key for the classifier service (currently for the MFiles Cloud service as we support only that).
        /// </summary>
        [JsonConfEditor(Label = "API Key", IsRequired = false, HelpText = "The API key for the M-Files Cloud Service.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator, IsPassword = true)]
        [DataMember(Name = "apiKey", Order = 6)]
        public string ApiKey { get; set; }

        /// <summary>
        /// Logging configuration.
        /// </summary>
        [JsonConfEditor(Label = "Logging", HelpText = "The configuration to use for logging.", IsRequired = false, Hidden = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [DataMember(Name = "logConfig", IsRequired = false, Order =  7)]
        public ClassifierInstanceLoggingConfiguration LogConfig { get; set; }

        /// <summary>
        /// Debug logging.
        /// </summary>
        [JsonConfEditor(DefaultValue = false, Hidden = true, IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        [MFDeprecated( Message = "Use the logConfig property instead.") ]
        [DataMember(Name = "debugLog")]
        public bool DebugLog { get; set; }

        /// <summary>
        /// Display name of the configuration.
        /// </summary>
        [DataMember(Name = "displayName", IsRequired = false, Order = 2)]
        [TextEditor(Label = "Display Name", DefaultValue = "<New Configuration>", MaxLength = 100, IsRequired = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public string DisplayName { get; set; } = "<New Configuration>";

        /// <summary>
        /// Classifier service endpoint hostname.
        /// </summary>
        [JsonConfEditor(Label = "Classifier Service Host", DefaultValue = "westeurope.ai.m-files.com", HelpText = "The Hostname of the server running the classifier service.", IsRequired = true)]
        [DataMember(Name = "endpoint", Order = 4)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public string Endpoint { get; set; } = "westeurope.ai.m-files.com";

        /// <summary>
        /// Class names of the documents that should not be used for training the model.
        /// </summary>
        [JsonConfEditor(Label = "Classes to be Excluded from Training", DefaultValue = "", IsRequired = false, HelpText = "The names of the document classes that should not be used for training the classification models. Separate the classes with semicolons.")]
        [DataMember(Name = "classesToBeExcluded", Order = 5)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public string ClassesToBeExcluded { get; set; } = "";

        /// <summary>
        /// Description not used.
        /// </summary>
        [TextEditor(Label = "Description", DefaultValue = "", Hidden = true)]
        [DataMember(Name = "description", IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public string Description { get; set; } = "";

        /// <summary>
        /// Alias not used.
        /// </summary>
        [TextEditor(Label = "Alias Name", DefaultValue = "", Hidden = true)]
        [DataMember(Name = "alias", IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public string Alias { get; set; } = "";

        /// <summary>
        /// Classifier backend type.
        /// </summary>
        [DataMember(Name = "serviceProvider")]
        [JsonConfEditor(DefaultValue = "MFilesCloud", IsRequired = false, Hidden = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public string ServiceProvider { get; set; } = "MFilesCloud";

        /// <summary>
        /// The editor's default is written as the string "443", while the property and its
        /// initializer are the integer 443. Both must be kept equal by hand.
        /// </summary>
        [DataMember(Name = "port")]
        [JsonConfEditor(Label = "Classifier Service port", DefaultValue = "443", HelpText = "The port of the classifier service.", Hidden = true, IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public int Port { get; set; } = 443;

        /// <summary>
        /// The unsigned type rules out negative intervals at the type level. The initializer of 14
        /// matches the editor default.
        /// </summary>
        [DataMember(Name = "retrainIntervalInDays")]
        [JsonConfIntegerEditor(Label = "Dynamic Retrain Interval in Days", DefaultValue = 14, Hidden = true, IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public uint RetrainIntervalInDays { get; set; } = 14;

        /// <summary>
        /// The editor enforces Min = 0, which the uint type already guarantees. The initializer of
        /// 2400 matches the editor default, and the unit is set by whatever code consumes this
        /// value.
        /// </summary>
        [DataMember(Name = "httpTimeout")]
        [JsonConfIntegerEditor(Label = "HTTP Timeout for calls to the cloud service.", DefaultValue = 2400, Min = 0, Hidden = true, IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public uint HttpTimeout { get; set; } = 2400;

        /// <summary>
        /// Only the editor limits the value to the range 0.0 to 1.0. The setter accepts any double,
        /// so values loaded by other means are not range-checked here.
        /// </summary>
        [JsonConfFloatEditor(Min = 0.0, Max = 1.0, Hidden = true, IsRequired = false)]
        [DataMember(Name = "fMeasure")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public double FMeasure { get; set; } = 0.7;
    }
}
