/*
 * Pairs a batch scenario kind with a fixed display label. Each enum member takes its editor label
 * from one of the string constants below. An instance wraps one chosen member, and
 * GetScenarioTypeDescription maps it back to that same constant. Because the attributes and the
 * switch share the constants, changing one text changes both places. Custom is hidden in the
 * editor but still has a label.
 */
using SolviVio.Configuration;

namespace CyviRel.BatchProcessor.Configuration;

public class BatchScenarioType
{
    /// <summary>
    /// Zero is None, so an uninitialized or default value of this enum reads as "nothing selected".
    /// </summary>
    [System.Serializable]
    public enum ScenarioType
    {
        [JsonConfEditor(Label = NoneDesc)]
        None = 0,
        [JsonConfEditor(Label = AutoClassificationDesc)]
        AutoClassification,
        [JsonConfEditor(Label = CategorizationByPhrasesDesc)]
        CategorizationByPhrases,
        [JsonConfEditor(Label = PiiAnalysisDesc)]
        PiiAnalysis,
        [JsonConfEditor(Label = ExtractMetadataDesc)]
        ExtractMetadata,
        [JsonConfEditor(Label = CustomDesc, Hidden = true)]
        Custom,
    }

    /// <summary>
    /// These are constants because attribute arguments must be compile-time constants, and the
    /// enum's editor labels use them.
    /// </summary>
    internal const string NoneDesc = "None Selected (Please Select One)";
    internal const string AutoClassificationDesc = "Classify using M-Files Smart Classifier";
    internal const string CategorizationByPhrasesDesc = "Categorize by finding specific phrases";
    internal const string PiiAnalysisDesc = "Find occurrences of Personally Identifiable Information (PII)";
    internal const string ExtractMetadataDesc = "Add metadata based on document content";
    internal const string CustomDesc = "Custom (Advanced)";

    /// <summary>
    /// Get-only and set only by the constructor, so an instance never changes its selection after
    /// creation.
    /// </summary>
    public ScenarioType ScenarioTypeSelection { get; }

    public BatchScenarioType(ScenarioType scenarioType)
    {
        ScenarioTypeSelection = scenarioType;
    }

    public string GetScenarioTypeDescription()
    {
        switch (ScenarioTypeSelection)
        {
            case ScenarioType.AutoClassification:
                return AutoClassificationDesc;
            case ScenarioType.CategorizationByPhrases:
                return CategorizationByPhrasesDesc;
            case ScenarioType.PiiAnalysis:
                return PiiAnalysisDesc;
            case ScenarioType.ExtractMetadata:
                return ExtractMetadataDesc;
            case ScenarioType.Custom:
                return CustomDesc;
            case ScenarioType.None:
            // Any value outside the declared members also falls through to the None label, such as
            // an integer 99 cast to ScenarioType.
            default:
                return NoneDesc;
        }
    }
}
