/*
 * Holds the settings shared by every discovery category: an on/off switch that is on by default
 * and an optional document language. The two values are serialized as "enabled" and
 * "documentLanguage", and only administrators may change them.
 */
using SolviVio.Configuration;
using System;
using System.Runtime.Serialization;

namespace CyviRel.Discovery.BatchProcessor.Scenarios
{
    [Serializable]
    [DataContract]
    public class BaseCategory
    {
        [DataMember(Name = "enabled", IsRequired = false)]
        [JsonConfEditor(Label = "Enabled", IsRequired = false, DefaultValue = true)]
        [Security( ChangeBy = SecurityAttribute.UserLevel.Administrator)]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// A non-blank value becomes an extra Lang("code") condition in the rule that
        /// PiiAnalysisExeConfigGenerator builds for the category.
        /// </summary>
        [DataMember(Name = "documentLanguage", IsRequired = false)]
        [JsonConfEditor(Label = "Document Language", IsRequired = false, DefaultValue = "", HelpText = "Specify the two-letter ISO 639-1 language code for this category.\r\n" +
            "The discovery process automatically detects the language of a document. Categories for a specific language will only be considered for documents that have content in that language. If no language is specified, that category will be considered for all documents.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Administrator)]
        public string DocumentLanguage { get; set; } = "";
    }
}
