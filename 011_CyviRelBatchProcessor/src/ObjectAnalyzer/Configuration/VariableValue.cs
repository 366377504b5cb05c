/*
 * Holds one statically configured value and its confidence. Type selects which typed member
 * applies, and each member's ShowWhen expression names the Type value that shows it. Dates,
 * Booleans, reals, integers, text and value-list selections sit side by side on one object, while
 * SettingReferenceValue points at another variable instead of holding a value. Parameter uses it,
 * and so does Variable when its type is StaticValue.
 */
using SolviVio.Configuration;
using System;
using System.Runtime.Serialization;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.Configuration
{
    [Serializable]
    [DataContract]
    public class VariableValue
    {
        /// <summary>
        /// The editor default is StaticEmpty, but with no initializer an instance built in code
        /// holds the enum's zero value.
        /// </summary>
        [DataMember(Name = "type", IsRequired = false)]
        [JsonConfEditor(Label = "Value Type", DefaultValue = MfVariableOrDataType.StaticEmpty)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public MfVariableOrDataType Type { get; set; }

        /// <summary>
        /// Nullable, so an unset date is null. The bool, double and int members below cannot tell
        /// an unset value apart from false or 0.
        /// </summary>
        [DataMember(Name = "fixedDateValue", IsRequired = false)]
        [JsonConfEditor(Label = "Date Value", TypeEditor = "date", ShowWhen = ".parent._children{ .key == 'type' && .value == 'StaticDateValue' }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public DateTime? FixedDateValue { get; set; }

        /// <summary>
        /// The serialized key is "fixedBoolalue" exactly as written, and saved configurations are
        /// read by that key, so it must stay unchanged.
        /// </summary>
        [DataMember(Name = "fixedBoolalue", IsRequired = false)]
        [JsonConfEditor(Label = "Boolean Value", ShowWhen = ".parent._children{ .key == 'type' && .value == 'StaticBooleanValue' }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public bool FixedBoolValue { get; set; }

        [DataMember(Name = "fixedRealValue", IsRequired = false)]
        [JsonConfEditor(Label = "Real Value", ShowWhen = ".parent._children{ .key == 'type' && .value == 'StaticRealValue' }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public double FixedRealValue { get; set; }

        [DataMember(Name = "fixedIntegerValue", IsRequired = false)]
        [JsonConfEditor(Label = "Integer Value", ShowWhen = ".parent._children{ .key == 'type' && .value == 'StaticIntegerValue' }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public int FixedIntegerValue { get; set; }

        /// <summary>
        /// The mask \$.+ requires a $ followed by at least one character, such as $Title. Unlike
        /// the declaration mask, it does not limit the name to word characters.
        /// </summary>
        [DataMember(Name = "settingReferenceValue", IsRequired = false)]
        [JsonConfEditor(Label = "Variable Name", HelpText = "Name of the variable whose value is used.", RegExMask = "\\$.+", ShowWhen = ".parent._children{ .key == 'type' && .value == 'ValuesOfExistingVariable' }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string SettingReferenceValue { get; set; }

        /// <summary>
        /// Shown only for the seven static types listed, not for StaticEmpty or
        /// ValuesOfExistingVariable. The initializer matches the editor default of HighConfidence,
        /// so instances built in code and in the editor agree.
        /// </summary>
        [DataMember(Name = "metadataFixedValueConfidence", IsRequired = false)]
        [JsonConfEditor(Label = "Set Confidence", DefaultValue = AssertedConfidence.HighConfidence, ShowWhen = ".parent._children{ .key == 'type' && ( .value == 'StaticBooleanValue' || .value == 'StaticDateValue' || .value == 'StaticIntegerValue' || .value == 'StaticRealValue' || .value == 'StaticTextValue' || .value == 'StaticValueListValues' || .value == 'StaticWorkflowValue' ) }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public AssertedConfidence MetadataValueConfidence { get; set; } = AssertedConfidence.HighConfidence;

        /// <summary>
        /// Starts non-null, matching the editor's DefaultValue, so text consumers of an instance
        /// built in code need no null check.
        /// </summary>
        [DataMember(Name = "fixedStringValue", IsRequired = false)]
        [MultilineTextEditor(Label = "Text Value", ShowWhen = ".parent._children{ .key == 'type' && .value == 'StaticTextValue' }", DefaultValue = "", MaxRowHeight = 5)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string FixedStringValue { get; set; } = "";

        /// <summary>
        /// Used for StaticValueListValues. It starts as a new ValueListSelection with a non-null
        /// identifier and an empty item list.
        /// </summary>
        [DataMember(Name = "valueList", IsRequired = false)]
        [JsonConfEditor(Label = "Values", ShowWhen = ".parent._children{ .key == 'type' && .value == 'StaticValueListValues' }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public ValueListSelection ValueList { get; set; } = new ValueListSelection();

    }
}
