/*
 * Lists the model quality metrics that configuration can choose from, each shown in the JSON
 * configuration editor under its Label text. No member has an explicit value, so each takes its
 * position from zero: AreaUnderRocCurve is 0 and Entropy is 10. Inserting or reordering members
 * changes the numbers of the members after that point.
 */
using SolviVio.Configuration;

namespace CyviRel.SmartMetadata.Configuration
{
    public enum ModelValidationMetric
    {
        [JsonConfEditor(Label = "Area Under ROC Curve")]
        AreaUnderRocCurve,

        [JsonConfEditor(Label = "Accuracy")]
        Accuracy,

        [JsonConfEditor(Label = "Positive Precision")]
        PositivePrecision,

        [JsonConfEditor(Label = "Positive Recall")]
        PositiveRecall,

        [JsonConfEditor(Label = "Negative Precision")]
        NegativePrecision,
        [JsonConfEditor(Label = "Negative Recall")]
        NegativeRecall,

        [JsonConfEditor(Label = "F1 Score")]
        F1Score,
        
        [JsonConfEditor(Label = "Area Under Precision-Recall Curve")]
        AreaUnderPrecisionRecallCurve,
        
        [JsonConfEditor(Label = "Log Loss")]
        LogLoss,
        
        [JsonConfEditor(Label = "Log Loss Reduction")]
        LogLossReduction,
        
        [JsonConfEditor(Label = "Entropy")]
        Entropy
    }
}
