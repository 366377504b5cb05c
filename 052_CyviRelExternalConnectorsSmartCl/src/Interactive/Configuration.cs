/*
 * Holds the classifier instance configuration, serialized by data contract and edited through the
 * JSON configuration editor. It covers the service host and a hidden port, ignored class names,
 * the suggestion threshold, an API key and logging settings, each changeable only at vault setup
 * level. Property initializers hold the same defaults as the editor attributes.
 * GetDefaultConfiguration returns the default configuration text from an embedded resource.
 */
using System;
using System.IO.Compression;
using System.Text;
using CyviRel.ExternalConnectors.SmartClassifier.Logging;
using SolviVio.Configuration;
using CyviRel.ExternalConnectors.SmartClassifier.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.Serialization;

namespace CyviRel.ExternalConnectors.SmartClassifier.Interactive
{
    [DataContract]
    [JsonConfEditor]
    public class Configuration
    {
        /// <summary>
        /// The DataMember names are the keys in the stored data, so renaming a property keeps
        /// stored values, while changing a Name does not.
        /// </summary>
        [DataMember(Name = "endPoint")]
        [JsonConfEditor(Label = "Classifier Service Host", DefaultValue = "westeurope.ai.example",
            HelpText = "The Hostname of the server running the classifier service."
            , IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultSetup)]
        public string EndPoint { get; set; } = "westeurope.ai.example";

        [DataMember(Name = "port")]
        [JsonConfEditor(Label = "Classifier Service port", DefaultValue = "443"
        , HelpText = "The port of the classifier service.", Hidden = true, IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultSetup)]
        public int Port { get; set; } = 443;

        /// <summary>
        /// Stored under the key categoriesNotRecommended; all class names sit in one
        /// semicolon-separated string, e.g. "Invoice;Memo".
        /// </summary>
        [DataMember(Name = "categoriesNotRecommended")]
        [JsonConfEditor(Label = "Classes Ignored", DefaultValue = "", IsRequired = false
            , HelpText = "The names of the document classes to be excluded from the list of suggestions. Separate the classes with semicolons.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultSetup)]
        public string ClassesNotRecommended { get; set; } = "";

        /// <summary>
        /// The 0.0 to 1.0 range is set by the editor attribute; the property itself accepts any
        /// value.
        /// </summary>
        [DataMember(Name = "suggestionThreshold")]
        [JsonConfFloatEditor(Min = 0.0, Max = 1.0, Label = "Suggestion Threshold", DefaultValue = 0.85,
            IsRequired = false, HelpText = "The minimum confidence score for suggesting a class." +
            " The value must be between 0.00 and 1.00. The recommended value is 0.85.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultSetup)]
        public double SuggestionThreshold { get; set; } = 0.85;

        /// <summary>
        /// Decodes the embedded resource bytes as UTF-8; any failure is rethrown as a plain
        /// Exception whose message contains the original exception's text.
        /// </summary>
        internal static string GetDefaultConfiguration()
        {
            try
            {
                var config = Resources.classifier_default_config;
                return System.Text.Encoding.UTF8.GetString(config);
            }
            catch (Exception e)
            {
                throw new Exception($"M-Files Smart Classifier: Could not load the default configuration. {e.ToString()}");
            }
        }

        /// <summary>
        /// Marked as a password for the editor; with no initializer it stays null until configured.
        /// </summary>
        [DataMember(Name = "apiKey")]
        [JsonConfEditor(Label = "API Key",
            IsRequired = false,
            HelpText = "The API key for the M-Files Cloud Service.")]
        [Security(IsPassword = true,
            ChangeBy = SecurityAttribute.UserLevel.VaultSetup)]
        public string ApiKey
        {
           get;
           set;
        }
        
        /// <summary>
        /// Defaults come from the property initializers; ApiKey and LogConfig are left null.
        /// </summary>
        public Configuration()
       {
       }
        /// <summary>
        /// The instance configuration for logging.
        /// </summary>
        [DataMember(Name = "logConfig", IsRequired = false, Order = 38)]
        [JsonConfEditor(Label = "Logging",
            HelpText = "The configuration to use for logging.",
            IsRequired = false,
            Hidden = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultSetup)]
        public ClassifierInstanceLoggingConfiguration LogConfig
        {
            get;
            set;
        }
    }
}
