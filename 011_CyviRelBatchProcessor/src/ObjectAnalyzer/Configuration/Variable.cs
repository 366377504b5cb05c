/*
 * Extends VariableDeclaration with a source kind and the settings for each kind. Type picks the
 * kind, and each other member's ShowWhen expression ties it to one value of that sibling key.
 * ObjectPropertyValue uses PropertyValue. RequestedValuesFromOtherService uses the component
 * alias, the provider configuration, the timeout and the request terms. PropertyFilter uses
 * PropertyFilter, StaticValue uses VariableValue, and
 * CustomInformationExtractionRulesSpecifiedLocally uses CustomRuleValue. Members for the other
 * kinds stay on the object and still carry DataMember, whatever Type holds.
 */
using SolviVio.Configuration;
using SolviVio.Configuration.JsonAdaptor;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.Configuration
{
    [Serializable]
    [DataContract]
    public class Variable : VariableDeclaration
    {
        /// <summary>
        /// The editor default is Empty, but with no initializer an instance built in code holds the
        /// enum's zero value. The ShowWhen expressions below compare .value against
        /// VariableItemType member names as text, so renaming an enum member means updating those
        /// strings.
        /// </summary>
        [DataMember(Name = "type", IsRequired = false)]
        [JsonConfEditor(Label = "Variable Type", DefaultValue = VariableItemType.Empty)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public VariableItemType Type { get; set; }

        /// <summary>
        /// No initializer, so this stays null unless it is set. VariableValue, CustomRuleValue and
        /// the request-term list, by contrast, start as new objects.
        /// </summary>
        [DataMember(Name = "propertyValue", IsRequired = false)]
        [MFPropertyDef(Required = false, AllowEmpty = true)]
        [JsonConfEditor(Label = "Value Of", HelpText = "Property value set to the object at hand.", ShowWhen = ".parent._children{ .key == 'type' && .value == 'ObjectPropertyValue' }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public MFIdentifier PropertyValue { get; set; }

        [DataMember(Name = "metadataExtractorComponentAlias", IsRequired = false)]
        [JsonConfEditor(Label = "Metadata Component Alias", HelpText = "Alias of the metadata extractor component that is installed to the vault.", ShowWhen = ".parent._children{ .key == 'type' && .value == 'RequestedValuesFromOtherService' }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string MetadataExtractorComponentAlias { get; set; }

        /// <summary>
        /// Typed as object so it can hold any provider-specific structure. Its runtime type after
        /// loading depends on the deserializer, so consumers must inspect it before casting.
        /// </summary>
        [DataMember(Name = "providerConfiguration", IsRequired = false)]
        [JsonConfEditor(Label = "Provider Configuration", HelpText = "Provider-specific configuration.", ShowWhen = ".parent._children{ .key == 'type' && .value == 'RequestedValuesFromOtherService' }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public object ProviderConfiguration { get; set; }

        /// <summary>
        /// Unsigned, so a negative timeout cannot be stored. An instance built in code starts at 0.
        /// </summary>
        [DataMember(Name = "timeoutValue", IsRequired = false)]
        [JsonConfEditor(Label = "Timeout in Seconds", HelpText = "Suggested timeout for an individual delegated request.", ShowWhen = ".parent._children{ .key == 'type' && .value == 'RequestedValuesFromOtherService' }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public uint TimeoutValue { get; set; }

        /// <summary>
        /// This DataMember leaves IsRequired at its default of false, like the explicit settings
        /// elsewhere. It uses a search-conditions editor instead of JsonConfEditor and starts null.
        /// </summary>
        [DataMember(Name = "propertyFilter")]
        [JsonConfSearchConditionsJAEditor(Label = "Property Filter", HelpText = "Specify a function variable that when evaluated, evaluates to true if the object at hand matches the filter.", ShowWhen = ".parent._children{ .key == 'type' && .value == 'PropertyFilter' }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public SearchConditionsJA PropertyFilter { get; set; }

        [DataMember(Name = "variableValue", IsRequired = false)]
        [JsonConfEditor(Label = "Set Value", ShowWhen = ".parent._children{ .key == 'type' && .value == 'StaticValue' }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public VariableValue VariableValue { get; set; } = new VariableValue();

        [DataMember(Name = "customRuleValue", IsRequired = false)]
        [JsonConfEditor(Label = "Custom Rule", ShowWhen = ".parent._children{ .key == 'type' && .value == 'CustomInformationExtractionRulesSpecifiedLocally' }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public CustomRuleValue CustomRuleValue { get; set; } = new CustomRuleValue();

        /// <summary>
        /// Holds one RequestTermSetting per requested term. It starts as an empty list, so an
        /// unconfigured request yields no terms rather than null.
        /// </summary>
        [DataMember(Name = "providerInvokeConfigurationItems", IsRequired = false)]
        [JsonConfEditor(Label = "Request Configuration", ChildName = "Request Term", HelpText = "Service-specific configuration, typically the name of a requested term.", ShowWhen = ".parent._children{ .key == 'type' && .value == 'RequestedValuesFromOtherService' }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public List<RequestTermSetting> ProviderInvokeConfigurationItems { get; set; } = new List<RequestTermSetting>();

    }
}
