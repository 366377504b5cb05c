/*
 * Phrase rule for categorization by phrases; it adds nothing to the shared BasePhraseRule
 * settings.
 */
using SolviVio.Configuration;
using System;
using System.Runtime.Serialization;

namespace CyviRel.Discovery.BatchProcessor.Scenarios
{
    [Serializable]
    [DataContract]
    [JsonConfEditor(NameMember = "displayTitle")]
    public class CategorizationByPhrasesPhraseRule : BasePhraseRule
    {
    }
}
