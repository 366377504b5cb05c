/*
 * Configures one term requested from another service by a Variable of type
 * RequestedValuesFromOtherService. It sets the term name, how several found values are handled,
 * the confidence a value must reach, and text or identifier fallbacks for when nothing is found.
 * Instances live in Variable.ProviderInvokeConfigurationItems.
 */
using SolviVio.Configuration;
using System;
using System.Runtime.Serialization;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.Configuration
{
    [Serializable]
    [DataContract]
    public class RequestTermSetting
    {
        [DataMember(Name = "termName", IsRequired = false)]
        [JsonConfEditor(Label = "Term Name", HelpText = "Name of the request term.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string TermName { get; set; }

        /// <summary>
        /// Order = 5 places this member after the unordered members when serialized. The editor
        /// default is ShowAll, but the property has no initializer, so an instance constructed in
        /// code holds the enum's zero value until it is set.
        /// </summary>
        [DataMember(Name = "strategy", IsRequired = false, Order = 5)]
        [JsonConfEditor(Label = "Multiple suggestions strategy", DefaultValue = MultipleSuggestionsStrategy.ShowAll, HelpText = "Specifies what the application does when it finds more than one value to add with the required confidence rating")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public MultipleSuggestionsStrategy Strategy { get; set; }

        [DataMember(Name = "defaultTextValue", IsRequired = false)]
        [JsonConfEditor(Label = "Default Value (Text)", IsRequired = false, HelpText = "If no value is discovered, the default value that you specify here is used.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string DefaultTextValue { get; set; }

        /// <summary>
        /// Unlike Strategy, this initializer matches the editor default, so settings built in code
        /// and settings built in the editor both start at AcceptOnlyFactConfidence.
        /// </summary>
        [DataMember(Name = "confidenceThreshold", IsRequired = false)]
        [JsonConfEditor(Label = "Confidence Threshold", DefaultValue = ConfidenceThreshold.AcceptOnlyFactConfidence, HelpText = "Variable value is set if the confidence of the received metadata satisfies this threshold.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public ConfidenceThreshold ConfidenceThreshold { get; set; } = ConfidenceThreshold.AcceptOnlyFactConfidence;

        /// <summary>
        /// Starts as an empty MFIdentifier rather than null, so readers can reach it without a null
        /// check. DefaultTextValue, by contrast, has no initializer and starts null.
        /// </summary>
        [DataMember(Name = "defaultValue", IsRequired = false)]
        [JsonConfEditor(Label = "Default Value (Identifier)", IsRequired = false, HelpText = "If no value is discovered, the default value that you specify here is used.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public MFIdentifier DefaultIdentifierValue { get; set; } = new MFIdentifier();
    }
}
