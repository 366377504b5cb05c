/*
 * Describes one phrase rule, used by both categorization categories and PII categories. A rule
 * holds the text or regular expression, how that text is read, which part of the document it is
 * matched against, and whether the match is inverted. The editor names each rule by its display
 * title. Only vault administrators may change any of these settings.
 */
using SolviVio.Configuration;
using System;
using System.Runtime.Serialization;

namespace CyviRel.Discovery.BatchProcessor.Scenarios
{
    [Serializable]
    [DataContract]
    [JsonConfEditor(NameMember = "displayTitle")]
    public class BasePhraseRule
    {
        [DataMember(Name = "applyNotOperator", IsRequired = false)]
        [JsonConfEditor(Label = "Inverted Match", DefaultValue = false, HelpText = "Specify whether to invert the rule logic by applying a \"NOT\" operator.\r\n" +
            "For example, when inverted, a rule with the text phrase \"memo\" would match on content which does NOT include the phrase \"memo\".")]
        [Security(ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.VaultAdmin)]
        public bool ApplyNotOperator { get; set; } = false;

        /// <summary>
        /// Also names the rule in the editor list, through the NameMember set on the class.
        /// </summary>
        [DataMember(Name = "displayTitle", IsRequired = false)]
        [JsonConfEditor(Label = "Display Title", DefaultValue = "", IsRequired = true, HelpText = "Informative display title used to make the configuration more readable.")]
        [Security(ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.VaultAdmin)]
        public string DisplayTitle { get; set; } = "";

        /// <summary>
        /// PhraseRuleSelection takes one of these two values. CaseSensitiveMatch is shown as a
        /// plain text phrase match and is the default for new rules.
        /// </summary>
        [Serializable]
        public enum PhraseRule
        {
            [JsonConfEditor(Label = "Regular Expression Match")]
            RegexMatch = 0,
            [JsonConfEditor(Label = "Text Phrase Match")]
            CaseSensitiveMatch = 1
        };

        [DataMember(Name = "phraseIsRegex", IsRequired = false)]
        [JsonConfEditor(Label = "Type of Rule", DefaultValue = PhraseRule.CaseSensitiveMatch, HelpText = "Specify whether the rule is a plain text phrase or a regular expression.\r\n" +
            "For matching a text phrase, the letter case, white space, and line breaks are all significant.\r\nThe regular expression syntax used follows the specification of.NET Regular Expressions.")]
        [Security(ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.VaultAdmin)]
        public PhraseRule PhraseRuleSelection { get; set; } = PhraseRule.CaseSensitiveMatch;

        /// <summary>
        /// GetCustomMappings in the PII generator inserts this text unchanged inside a regex group
        /// named "value". For example, "INV-\d+" becomes "(?&lt;value&gt;INV-\d+)".
        /// </summary>
        [DataMember(Name = "phraseString", IsRequired = false)]
        [MultilineTextEditor(Label = "Rule", IsRequired = true, HelpText = "Specify a case-sensitive text phrase such as \"Work Agreement\", or a regular expression such as \"(?i)(work|non-disclosure)\\s+agreement\".", DefaultValue = "", MaxRowHeight = 3)]
        [Security(ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.VaultAdmin)]
        public string PhraseString { get; set; } = "";

        /// <summary>
        /// Defaults to file content. The PII generator sets all three extractor patterns for
        /// AnalyzeAll and one pattern for each single part: content, file path or title.
        /// </summary>
        [DataMember(Name = "targetDocPart", IsRequired = false)]
        [JsonConfEditor(Label = "Perform Analysis on", DefaultValue = CyviRel.BatchProcessor.ObjectAnalyzer.Configuration.CustomRuleType.AnalyzeObjectFileContent, HelpText = "Specify which parts of the document to analyze. If \"All\" is selected, the rule is satisfied if one of the parts matches.\r\n" +
            "Note that \"File Path\" might not be available for all kinds of external repository connectors.")]
        [Security(ChangeBy = SolviVio.Configuration.SecurityAttribute.UserLevel.VaultAdmin)]
        public CyviRel.BatchProcessor.ObjectAnalyzer.Configuration.CustomRuleType TargetDocPart { get; set; } = CyviRel.BatchProcessor.ObjectAnalyzer.Configuration.CustomRuleType.AnalyzeObjectFileContent;

    }
}
