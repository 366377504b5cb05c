/*
 * Phrase rule for custom PII categories; it inherits every setting from BasePhraseRule unchanged.
 */
using SolviVio.Configuration;
using System;
using System.Runtime.Serialization;

namespace CyviRel.Discovery.BatchProcessor.Scenarios
{
    [Serializable]
    [DataContract]
    [JsonConfEditor(NameMember = "displayTitle")]
    public class PiiAnalysisPhraseRule : BasePhraseRule
    {
    }
}
