/*
 * Settings for one custom extraction rule: where the text comes from, the regular expression whose
 * named group "value" picks out the result, how that text is converted to a datatype, an optional
 * fixed value and the regex timeout. Every member is optional in the data contract. The
 * initializers supply the editor's defaults for the members that have one.
 */
using System;
using System.Runtime.Serialization;
using SolviVio.Configuration;
using System.Linq;
using CyviRel.Discovery.ObjectAnalyzer.Helpers;

namespace CyviRel.Discovery.ObjectAnalyzer
{
    [Serializable]
    [DataContract]
    public class CustomRuleValue
    {
        /// <summary>
        /// Custom extraction rule. By default, null.
        /// </summary>
        [DataMember(Name = "customRule", IsRequired = false)]
        [JsonConfEditor(Label = "Extraction Rule", HelpText = ".NET regular expression with specific structure that extracts the desired value from the source, if any. \r\n\r\nFor instance, the rule \\b(?<value>((project\\d{2,3}-\\d{4})))\\b extracts strings that start with the literal string \"project\" and then include two or three digits, a minus sign, and finally four digits, in a word boundary context. The group name \"value\" is needed in order to specify what part of the string should be extracted.")]
        public string CustomRule { get; set; }

        /// <summary>
        /// Custom arguments for type conversion. By default, null.
        /// </summary>
        [DataMember(Name = "normalizationArgs", IsRequired = false)]
        [JsonConfEditor(Label = "Advanced Type Conversion Arguments", HelpText = "Custom arguments for type conversion (if other than text). The normalization syntax is Type(Args), e.g.,Date(en-US), Date(en-US;date/dd_month_year/eng), or Date(ISODate). \r\n\r\nFor example, for Dates, use ISODate if the source string is in the ISO format yyyy-mm-dd, or en-US if the source string is known to be a US Date, or provide custom .NET parse string for that datatype.")]
        public string NormalizationArgs { get; set; }
        
        /// <summary>
        /// Defaults to reading the object's file content when no source type is given.
        /// </summary>
        [DataMember(Name = "type", IsRequired = false)]
        [JsonConfEditor(Label = "Source Type", DefaultValue = CustomRuleType.AnalyzeObjectFileContent, HelpText = "Custom rule type.")]
        public CustomRuleType Type { get; set; } = CustomRuleType.AnalyzeObjectFileContent;
        
        /// <summary>
        /// Starts as an empty VariableValue, which counts as no fixed value; the help text says
        /// only a non-empty value replaces the extracted data.
        /// </summary>
        [DataMember(Name="fixedValue", IsRequired=false)]
        [JsonConfEditor(Label = "Fixed Value", HelpText = "If a non-empty fixed value is provided, this value is set whenever the rule fires (regardless of extracted data).")]
        public VariableValue FixedValue { get; set; } = new VariableValue();

        /// <summary>
        /// Converts to text unless set otherwise; NormalizationArgs such as Date(ISODate) only
        /// matter for the non-text types.
        /// </summary>
        [DataMember(Name="mfDatatype", IsRequired=false)]
        [JsonConfEditor(Label = "Convert to M-F Datatype", DefaultValue = MfPlainDataType.Text, HelpText = "Type conversion method of the value, into a M-Files Datatype. \r\n\r\nSupported values include: text, date, integer, real, and boolean.")]
        public MfPlainDataType MfDatatype { get; set; } = MfPlainDataType.Text;

        /// <summary>
        /// Hidden in the editor, so it stays true unless the stored configuration sets it directly.
        /// </summary>
        [DataMember(Name="normalizeUsingDocumentLanguage", IsRequired=false)]
        [JsonConfEditor(Label = "Try First Automatic Type Conversion", DefaultValue = true, Hidden = true, HelpText = "In some use cases, type conversion can be performed simply by relying onto the detected main document language and similar evidence. Selecting this option will try first parsing culture-specific content automatically. \r\n\r\nNote that automatic type conversion might not work well with common languages with regional, culture-specific agreements for expressing numbers or dates since the document might not include enough evidence about the specifics of that culture. For instance, a document written in English may still include dates and numbers written in several different formats.")]
        public bool NormalizeUsingDocumentLanguage { get; set; } = true;
        
        /// <summary>
        /// The unit is seconds, so the default 10 allows ten seconds per rule. Matches and
        /// MatchesLiteral in a Boolean expression take their optional timeout in milliseconds, so a
        /// value of 10 there would be a hundredth of a second.
        /// </summary>
        [DataMember(Name="regexTimeout", IsRequired=false)]
        [JsonConfEditor(Label = "Regex Timeout", DefaultValue = 10, HelpText = "Sets a timeout for the regex in seconds. As it is possible to construct a regex in such a way that it causes an infinite loop, a timeout should be set to avoid this scenario.")]
        public int RegexTimeout { get; set; } = 10; 
    }
}
