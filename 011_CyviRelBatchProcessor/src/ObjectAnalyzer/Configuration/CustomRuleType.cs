using SolviVio.Configuration;
using System;
using System.Runtime.Serialization;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.Configuration
{
    /// <summary>
    /// The search input for a custom rule value for the configuration editor
    /// </summary>
    [Serializable]
    [DataContract]
    public enum CustomRuleType
    {
        /// <summary>
        /// Used for "group" aka don't search
        /// </summary>
        [JsonConfEditor(Label = "Name or Title")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        AnalyzeObjectTitle,

        /// <summary>
        /// Used for File path aka search in the filepath
        /// </summary>
        [JsonConfEditor(Label = "File Path")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        AnalyzeObjectFilepathIfAvailable,

        /// <summary>
        /// Used for File content aka search in the file
        /// </summary>
        [JsonConfEditor(Label = "File Content")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        AnalyzeObjectFileContent,

        /// <summary>
        /// Used for all parts of a file
        /// </summary>
        [JsonConfEditor(Label = "All")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        AnalyzeAll
    }
}
