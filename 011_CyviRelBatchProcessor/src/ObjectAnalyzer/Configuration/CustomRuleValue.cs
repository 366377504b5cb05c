/*
 * Configures one extraction rule: a regular expression with a named "value" group, the source type
 * it runs against, an optional fixed value, and how the extracted text is converted to a data
 * type. The editor attributes supply labels, defaults and help text, and every member is limited
 * to privileged users. Conversion is driven by MfDatatype and, for non-text targets, by the
 * Type(Args) syntax in NormalizationArgs. A hidden flag first tries conversion based on the
 * document language.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using SolviVio.Configuration;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.Configuration
{
    [Serializable]
    [DataContract]
    public class CustomRuleValue
    {
        #region Default Values

        /// <summary>
        /// The editor default and the property initializer share this value, so a new rule analyzes
        /// the object's file content.
        /// </summary>
        public const CustomRuleType DefaultType = CustomRuleType.AnalyzeObjectFileContent;
        #endregion

        #region Design Time

        /// <summary>
        /// Only the text captured by the group named "value" is extracted. For example, with the
        /// rule from the help text, "see project12-3456 here" yields "project12-3456".
        /// "project1-3456" does not match, because the rule requires two or three digits after
        /// "project".
        /// </summary>
        [DataMember(Name = "customRule", IsRequired = false),
         JsonConfEditor(
             Label = "Extraction Rule",
             HelpText =
                 ".NET regular expression with specific structure that extracts the desired value from the source, if any. \r\n\r\nFor instance, the rule \\b(?<value>((project\\d{2,3}-\\d{4})))\\b extracts strings that start with the literal string \"project\" and then include two or three digits, a minus sign, and finally four digits, in a word boundary context. The group name \"value\" is needed in order to specify what part of the string should be extracted."),
         Security(ChangeBy = SecurityAttribute.UserLevel.PrivilegedUser)]
        public string CustomRule { set; get; }

        /// <summary>
        /// Null when unset. The format is a type name followed by arguments in parentheses, and
        /// several arguments are separated by semicolons, as in the help examples.
        /// </summary>
        [DataMember(Name = "normalizationArgs", IsRequired = false),
         JsonConfEditor(
             Label = "Advanced Type Conversion Arguments",
             HelpText =
                 "Custom arguments for type conversion (if other than text). The normalization syntax is Type(Args), e.g.,Date(en-US), Date(en-US;date/dd_month_year/eng), or Date(ISODate). \r\n\r\nFor example, for Dates, use ISODate if the source string is in the ISO format yyyy-mm-dd, or en-US if the source string is known to be a US Date, or provide custom .NET parse string for that datatype."),
         Security(ChangeBy = SecurityAttribute.UserLevel.PrivilegedUser)]
        public string NormalizationArgs { set; get; }

        [DataMember(Name = "type", IsRequired = false),
            JsonConfEditor(
                Label = "Source Type",
                DefaultValue = DefaultType,
                HelpText = "Custom rule type."),
            Security(ChangeBy = SecurityAttribute.UserLevel.PrivilegedUser)]
        public CustomRuleType Type { get; set; } = DefaultType;
        /// <summary>
        /// Starts as an empty VariableValue rather than null. When it is non-empty, it replaces the
        /// extracted data every time the rule fires.
        /// </summary>
        [DataMember(Name = "fixedValue", IsRequired = false),
            JsonConfEditor(
                Label = "Fixed Value",
                HelpText = "If a non-empty fixed value is provided, this value is set whenever the rule fires (regardless of extracted data)."),
            Security(ChangeBy = SecurityAttribute.UserLevel.PrivilegedUser)]
        public VariableValue FixedValue { get; set; } = new VariableValue();

        /// <summary>
        /// The default is Text, so extracted strings stay text unless another target type is
        /// selected.
        /// </summary>
        [DataMember(Name = "mfDatatype", IsRequired = false),
         JsonConfEditor(
             Label = "Convert to M-F Datatype",
             DefaultValue = MfPlainDataType.Text,
             HelpText = "Type conversion method of the value, into a M-Files Datatype. \r\n\r\nSupported values include: text, date, integer, real, and boolean."),
         Security(ChangeBy = SecurityAttribute.UserLevel.PrivilegedUser)]
        public MfPlainDataType MfDatatype { set; get; } = MfPlainDataType.Text;

        /// <summary>
        /// This flag is hidden in the editor, so it keeps its default of true unless it is set
        /// directly in the serialized configuration.
        /// </summary>
        [DataMember(Name = "normalizeUsingDocumentLanguage", IsRequired = false),
         JsonConfEditor(
             Label = "Try First Automatic Type Conversion",
             DefaultValue = true,
             Hidden = true,
             HelpText = "In some use cases, type conversion can be performed simply by relying onto the detected main document language and similar evidence. Selecting this option will try first parsing culture-specific content automatically. \r\n\r\nNote that automatic type conversion might not work well with common languages with regional, culture-specific agreements for expressing numbers or dates since the document might not include enough evidence about the specifics of that culture. For instance, a document written in English may still include dates and numbers written in several different formats."),
         Security(ChangeBy = SecurityAttribute.UserLevel.PrivilegedUser)]
        public bool NormalizeUsingDocumentLanguage { set; get; } = true;

        /// <summary>
        /// The value is in seconds, and both the editor default and the initializer are 10. No
        /// range check is made here, so zero or negative values pass through as they are.
        /// </summary>
        [DataMember(Name = "regexTimeout", IsRequired = false),
         JsonConfEditor(
             Label = "Regex Timeout",
             DefaultValue = 10,
             HelpText =
                 "Sets a timeout for the regex in seconds. As it is possible to construct a regex in such a way that it causes an infinite loop, a timeout should be set to avoid this scenario."),
         Security(ChangeBy = SecurityAttribute.UserLevel.PrivilegedUser)]
        public int RegexTimeout { set; get; } = 10;

        #endregion

    }
}
