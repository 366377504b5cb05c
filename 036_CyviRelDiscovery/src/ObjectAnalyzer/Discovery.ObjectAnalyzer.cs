/*
 * Defines the data contracts that hold an object analyzer's variable configuration. They are
 * serialized under their DataMember names and shown in the configuration editor through the
 * JsonConfEditor, Security and identifier attributes. A Variable inherits its name and description
 * from VariableDeclaration, and its Type decides which other members the editor shows. Each
 * ShowWhen expression shows a member only when the sibling "type" key holds the listed value.
 * Static values nest as a VariableValue, which holds a ValueListSelection, and service requests
 * carry a list of RequestTermSetting entries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolviVio.Configuration;
using SolviVio.Configuration.JsonAdaptor;

namespace CyviRel.Discovery.ObjectAnalyzer
{
    /// <summary>
    /// One term requested from an external metadata service, with its own strategy for multiple
    /// results, a confidence threshold, and fallback text or identifier values.
    /// Variable.ProviderInvokeConfigurationItems holds a list of these.
    /// </summary>
    [Serializable]
    [DataContract]
    public class RequestTermSetting
    {
        // Order attribute specifies in which order properties appear in the embedded json editor in the configuration dialog
        [DataMember(Name = "termName", IsRequired = false)]
        [JsonConfEditorAttribute(Label = "Term Name", HelpText = "Name of the request term.")]
        public string TermName { get; set; }
        
        /// <summary>
        /// Stored under the key "strategy". Renaming the property keeps stored data readable, but
        /// changing Name would leave existing configurations without a value for this member.
        /// </summary>
        [DataMember(Name = "strategy", IsRequired = false, Order = 5)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Operator)]
        [JsonConfEditorAttribute(
            Label = "Multiple suggestions strategy",
            DefaultValue = BatchProcessor.ObjectAnalyzer.Configuration.MultipleSuggestionsStrategy.ChooseSingle,
            HelpText = "Specifies what the application does when it finds more than one value to add with the required confidence rating")]
        public BatchProcessor.ObjectAnalyzer.Configuration.MultipleSuggestionsStrategy Strategy { get; set; }

        [DataMember(Name = "defaultTextValue", IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Operator)]
        [JsonConfEditorAttribute(
            Label = "Default Value (Text)",
            IsRequired = false,
            HelpText = "If no value is discovered, the default value that you specify here is used.")]
        public string DefaultTextValue { get; set; }

        /// <summary>
        /// The initializer starts new instances at HighConfidence, matching the editor's
        /// DefaultValue.
        /// </summary>
        [DataMember(Name = "confidenceThreshold", IsRequired = false)]
        [JsonConfEditorAttribute(
            Label = "Confidence Threshold",
            DefaultValue = BatchProcessor.ObjectAnalyzer.Configuration.ConfidenceThreshold.HighConfidence,
            HelpText = "Variable value is set if the confidence of the received metadata satisfies this threshold.")]
        public BatchProcessor.ObjectAnalyzer.Configuration.ConfidenceThreshold ConfidenceThreshold { get; set; } = BatchProcessor.ObjectAnalyzer.Configuration.ConfidenceThreshold.HighConfidence;

        /// <summary>
        /// Set to an empty MFIdentifier rather than null for instances built with new.
        /// </summary>
        [DataMember(Name = "defaultValue", IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Operator)]
        [JsonConfEditorAttribute(
            Label = "Default Value (Identifier)",
            IsRequired = false,
            HelpText = "If no value is discovered, the default value that you specify here is used.")]
        public MFIdentifier DefaultIdentifierValue { get; set; } = new MFIdentifier();
    }

    /// <summary>
    /// A set of chosen items together with the value list they belong to. The class-level
    /// attribute's RefMember names the "valueList" data member, and AllowEmpty on both members lets
    /// either stay unset.
    /// </summary>
    [Serializable]
    [DataContract]
    [MFValueList(RefMember = "valueList", Required = false, AllowEmpty = true)]
    public class ValueListSelection
    {
        [DataMember(Name = "valueList", IsRequired = false)]
        [MFValueList(AllowEmpty = true)]
        [JsonConfEditorAttribute(Label = "Value List", IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Operator)]
        public MFIdentifier ValueList { get; set; } = new MFIdentifier();

        /// <summary>
        /// Set to an empty list rather than null for instances built with new.
        /// </summary>
        [DataMember(Name = "valueListItems", IsRequired = false)]
        [MFValueListItem(AllowEmpty = true)]
        [JsonConfEditorAttribute(Label = "Values", IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Operator)]
        public List<MFIdentifier> ValueListItems { get; set; } = new List<MFIdentifier>();
    }

    /// <summary>
    /// One configured variable. It adds members for every variable kind to the name and
    /// description, and the editor shows only the members whose ShowWhen matches Type.
    /// </summary>
    [Serializable]
    [DataContract]
    public class Variable : VariableDeclaration
    {
        /// <summary>
        /// Its value is what the ShowWhen expressions compare against. For example,
        /// "ObjectPropertyValue" shows PropertyValue, and "RequestedValuesFromOtherService" shows
        /// the four service members. The default Empty matches none of them.
        /// </summary>
        [DataMember(Name = "type", IsRequired = false)]
        [JsonConfEditorAttribute(Label = "Variable Type", DefaultValue = VariableItemType.Empty)]
        public VariableItemType Type { get; set; }

        [DataMember(Name = "propertyValue", IsRequired = false)]
        [MFPropertyDef(Required = false, AllowEmpty = true)]
        [JsonConfEditorAttribute(
            Label = "Value Of",
            HelpText = "Property value set to the object at hand.",
            ShowWhen = ".parent._children{ .key == 'type' && .value == 'ObjectPropertyValue' }")]
        public MFIdentifier PropertyValue { get; set; }

        [DataMember(Name = "metadataExtractorComponentAlias", IsRequired = false)]
        [JsonConfEditorAttribute(
            Label = "Metadata Component Alias",
            HelpText = "Alias of the metadata extractor component that is installed to the vault.",
            ShowWhen = ".parent._children{ .key == 'type' && .value == 'RequestedValuesFromOtherService' }")]
        public string MetadataExtractorComponentAlias { get; set; }

        /// <summary>
        /// Typed as object, so this contract leaves the provider's configuration shape open.
        /// </summary>
        [DataMember(Name = "providerConfiguration", IsRequired = false)]
        [JsonConfEditorAttribute(
            Label = "Provider Configuration",
            HelpText = "Provider-specific configuration.",
            ShowWhen = ".parent._children{ .key == 'type' && .value == 'RequestedValuesFromOtherService' }")]
        public object ProviderConfiguration { get; set; }

        /// <summary>
        /// Unsigned, so a negative timeout cannot be stored.
        /// </summary>
        [DataMember(Name = "timeoutValue", IsRequired = false)]
        [JsonConfEditorAttribute(
            Label = "Timeout in Seconds",
            HelpText = "Suggested timeout for an individual delegated request.",
            ShowWhen = ".parent._children{ .key == 'type' && .value == 'RequestedValuesFromOtherService' }")]
        public uint TimeoutValue { get; set; }

        /// <summary>
        /// IsRequired is left at its default of false, like the other members. This member uses the
        /// search-conditions editor rather than JsonConfEditor.
        /// </summary>
        [DataMember(Name = "propertyFilter")]
        [JsonConfSearchConditionsJAEditor(
            Label = "Property Filter",
            HelpText = "Specify a function variable that when evaluated, evaluates to true if the object at hand matches the filter.",
            ShowWhen = ".parent._children{ .key == 'type' && .value == 'PropertyFilter' }")]
        public SearchConditionsJA PropertyFilter { get; set; }

        /// <summary>
        /// Set for instances built with new, even when Type is not StaticValue.
        /// </summary>
        [DataMember(Name = "variableValue", IsRequired = false)]
        [JsonConfEditorAttribute(
            Label = "Set Value",
            ShowWhen = ".parent._children{ .key == 'type' && .value == 'StaticValue' }")]
        public VariableValue VariableValue { get; set; } = new VariableValue();

        [DataMember(Name = "customRuleValue", IsRequired = false)]
        [JsonConfEditorAttribute(
            Label = "Custom Rule",
            ShowWhen = ".parent._children{ .key == 'type' && .value == 'CustomInformationExtractionRulesSpecifiedLocally' }")]
        public CustomRuleValue CustomRuleValue { get; set; } = new CustomRuleValue();

        /// <summary>
        /// Each entry is a RequestTermSetting, labelled "Request Term" in the editor.
        /// </summary>
        [DataMember(Name = "providerInvokeConfigurationItems", IsRequired = false)]
        [JsonConfEditorAttribute(
            Label = "Request Configuration",
            ChildName = "Request Term",
            HelpText = "Service-specific configuration, typically the name of a requested term.",
            ShowWhen = ".parent._children{ .key == 'type' && .value == 'RequestedValuesFromOtherService' }")]
        public List<RequestTermSetting> ProviderInvokeConfigurationItems { get; set; } = new List<RequestTermSetting>();
    }

    /// <summary>
    /// Base of Variable, holding its name and description. The NameMember of PreviewableTextEditor
    /// points at the "name" data member.
    /// </summary>
    [Serializable]
    [DataContract]
    [PreviewableTextEditor(NameMember = "name")]
    public class VariableDeclaration
    {
        /// <summary>
        /// The mask requires a dollar sign followed only by word characters up to the end.
        /// "$DocumentClass" passes, while "$Doc-Class" and "DocumentClass" fail.
        /// </summary>
        [DataMember(Name = "name", IsRequired = false)]
        [JsonConfEditorAttribute(
            Label = "Variable Name",
            RegExMask = "^\\$\\w+$",
            HelpText = "Case sensitive, programming language kind of variable name such as $DocumentClass or $RecentObjFilter. Depending on its type, this variable will then specify a given static value, receive the value extracted locally or requested from other service (still analyzing the object at hand), specify an object filter, or specify a literal context filter.\r\n\r\nNote that a variable with extracted or requested content may have zero, one, or more values.")]
        public string VariableName { get; set; }

        [DataMember(Name = "description", IsRequired = false)]
        [JsonConfEditorAttribute(Label = "Description", HelpText = "Optional and informal, human-understandable description.")]
        public string Description { get; set; }
    }

    /// <summary>
    /// A static value for a variable, or a reference to another variable's values. Type decides
    /// which of the fixed members the editor shows.
    /// </summary>
    [Serializable]
    [DataContract]
    public class VariableValue
    {
        /// <summary>
        /// The default StaticEmpty matches none of the ShowWhen conditions below, so an empty value
        /// shows only this member.
        /// </summary>
        [DataMember(Name = "type", IsRequired = false)]
        [JsonConfEditorAttribute(Label = "Value Type", DefaultValue = MfVariableOrDataType.StaticEmpty)]
        public MfVariableOrDataType Type { get; set; }

        [DataMember(Name = "fixedDateValue", IsRequired = false)]
        [JsonConfEditorAttribute(
            Label = "Date Value",
            TypeEditor = "date",
            ShowWhen = ".parent._children{ .key == 'type' && .value == 'StaticDateValue' }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Operator)]
        public DateTime? FixedDateValue { get; set; }

        /// <summary>
        /// Serialized under the key "fixedBoolalue", and stored configurations must use that key
        /// for the value to bind.
        /// </summary>
        [DataMember(Name = "fixedBoolalue", IsRequired = false)]
        [JsonConfEditorAttribute(
            Label = "Boolean Value",
            ShowWhen = ".parent._children{ .key == 'type' && .value == 'StaticBooleanValue' }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Operator)]
        public bool FixedBoolValue { get; set; }

        [DataMember(Name = "fixedRealValue", IsRequired = false)]
        [JsonConfEditorAttribute(
            Label = "Real Value",
            ShowWhen = ".parent._children{ .key == 'type' && .value == 'StaticRealValue' }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Operator)]
        public double FixedRealValue { get; set; }

        [DataMember(Name = "fixedIntegerValue", IsRequired = false)]
        [JsonConfEditorAttribute(
            Label = "Integer Value",
            ShowWhen = ".parent._children{ .key == 'type' && .value == 'StaticIntegerValue' }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Operator)]
        public int FixedIntegerValue { get; set; }

        /// <summary>
        /// Unlike VariableName's mask, this one has no anchors and allows any characters after the
        /// dollar sign.
        /// </summary>
        [DataMember(Name = "settingReferenceValue", IsRequired = false)]
        [JsonConfEditorAttribute(
            Label = "Variable Name",
            HelpText = "Name of the variable whose value is used.",
            RegExMask = "\\$.+",
            ShowWhen = ".parent._children{ .key == 'type' && .value == 'ValuesOfExistingVariable' }")]
        public string SettingReferenceValue { get; set; }

        /// <summary>
        /// Shown for all seven static value types, but not for ValuesOfExistingVariable or
        /// StaticEmpty. It defaults to HighConfidence both in the editor and in the initializer.
        /// </summary>
        [DataMember(Name = "metadataFixedValueConfidence", IsRequired = false)]
        [JsonConfEditorAttribute(
            Label = "Set Confidence",
            DefaultValue = AssertedConfidence.HighConfidence,
            ShowWhen = ".parent._children{ .key == 'type' && ( .value == 'StaticBooleanValue' || .value == 'StaticDateValue' || .value == 'StaticIntegerValue' || .value == 'StaticRealValue' || .value == 'StaticTextValue' || .value == 'StaticValueListValues' || .value == 'StaticWorkflowValue' ) }")]
        public AssertedConfidence MetadataValueConfidence { get; set; } = AssertedConfidence.HighConfidence;

        /// <summary>
        /// Starts as an empty string rather than null, matching the editor's DefaultValue.
        /// </summary>
        [DataMember(Name = "fixedStringValue", IsRequired = false)]
        [MultilineTextEditor(
            Label = "Text Value",
            ShowWhen = ".parent._children{ .key == 'type' && .value == 'StaticTextValue' }",
            DefaultValue = "",
            MaxRowHeight = 5)]
        public string FixedStringValue { get; set; } = "";

        /// <summary>
        /// Shown only for StaticValueListValues, and set to an empty selection for instances built
        /// with new.
        /// </summary>
        [DataMember(Name = "valueList", IsRequired = false)]
        [JsonConfEditorAttribute(
            Label = "Values",
            ShowWhen = ".parent._children{ .key == 'type' && .value == 'StaticValueListValues' }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Operator)]
        public ValueListSelection ValueList { get; set; } = new ValueListSelection();
    }
}
