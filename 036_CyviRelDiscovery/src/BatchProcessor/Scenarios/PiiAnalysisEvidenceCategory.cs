/*
 * Defines a custom PII category: a label reported for matching documents, a description suggested
 * as evidence, and phrase rules that must all match. PiiAnalysisExeConfigGenerator uses the label
 * both as the extractor target name and as the requested term. It uses the description as the
 * Evidence value.
 */
using SolviVio.Configuration;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.Discovery.BatchProcessor.Scenarios
{
    [Serializable]
    [DataContract]
    [JsonConfEditor(NameMember = "displayTitle")]
    public class PiiAnalysisEvidenceCategory : BaseCategory
    {
        /// <summary>
        /// Has no default, so it stays null unless it is configured. The generator passes it
        /// unchanged to the Evidence suggestion.
        /// </summary>
        [DataMember(Name = "evidenceDescription")]
        [JsonConfEditor(Label = "Description for Found PII", Hidden = false, IsRequired = true, HelpText = "Specifies a descriptive phrase when PII is found.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Administrator)]
        public string Description { get; set; }

        [DataMember(Name = "phraseRules")]
        [JsonConfEditor(Label = "Rules for finding PII", ChildName = "Rule", HelpText = "Specify the rule(s) which designate this custom PII category. The category is set only when all the specified rules are satisfied.", Hidden = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Administrator)]
        public List<PiiAnalysisPhraseRule> PhraseRules { get; set; } = new List<PiiAnalysisPhraseRule>();


        /// <summary>
        /// Serialized as "displayTitle" so that the editor names the category by this label. The
        /// mask accepts only one or more word characters.
        /// </summary>
        [DataMember(Name = "displayTitle", IsRequired = false)]
        [JsonConfEditor(Label = "Label of Found PII Data", DefaultValue = "", RegExMask = @"^\w+$", IsRequired = true, HelpText = "Specify the label of found PII data for this custom category, for example \"FILLEDINVOICE\" or \"CUSTOMERCODE\". The label must not include a whitespace or a semicolon (;).\r\n" +
            "The label is reported with documents that match the given phrase rules.It can also be used in simple Boolean expressions like \"IBAN [And] CUSTOMERCODE\".")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Administrator)]
        public string EvidenceLabel { get; set; } = "";
    }
}
