/*
 * Declares two serializable enums whose members carry JsonConfEditor labels for configuration
 * editing. SettingKind names kinds of settings, and CustomRuleType picks which part of an object a
 * custom rule analyzes.
 */
using SolviVio.Configuration;
using SolviVio.Configuration.JsonAdaptor;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CyviRel.Discovery.ObjectAnalyzer
{
    /// <summary>
    /// Members have the implicit values 0 to 2, so reordering them changes their numeric values.
    /// </summary>
    [Serializable]
    public enum SettingKind
    {
        /// <summary>
        /// Request Term
        /// </summary>
        [JsonConfEditor(Label = "Request Term")]
        RequestTerm,
        /// <summary>
        /// Timeout Suggestion
        /// </summary>
        [JsonConfEditor(Label = "Timeout Suggestion")]
        TimeoutSuggestion,
        /// <summary>
        /// Custom Setting
        /// </summary>
        [JsonConfEditor(Label = "Custom Setting")]
        CustomSetting,
    }

    /// <summary>
    /// Members have the implicit values 0 to 3. AnalyzeAll is the only member not tied to a single
    /// source.
    /// </summary>
    [Serializable]
    public enum CustomRuleType
    {
        [JsonConfEditor(Label = "Name or Title")]
        AnalyzeObjectTitle,
        [JsonConfEditor(Label = "File Path")]
        AnalyzeObjectFilepathIfAvailable,
        [JsonConfEditor(Label = "File Content")]
        AnalyzeObjectFileContent,
        [JsonConfEditor(Label = "All")]
        AnalyzeAll
    }

}
