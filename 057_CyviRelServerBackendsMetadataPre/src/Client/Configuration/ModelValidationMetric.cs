using CyviRel.ServerBackends.MetadataPredictor.Grpc;

namespace CyviRel.ServerBackends.MetadataPredictor.Client.Configuration
{
    /// <summary>
    /// Defines validation metric used when validating model.
    /// </summary>
    public enum ModelValidationMetric
    {
        /// <summary>
        /// Determines the area under ROC curve.
        /// </summary>
        AreaUnderRocCurve,
        /// <summary>
        /// Determines the accuracy.
        /// </summary>
        Accuracy,
        /// <summary>
        /// Determines the positive precision.
        /// </summary>
        PositivePrecision,
        /// <summary>
        /// Determines the positive recall.
        /// </summary>
        PositiveRecall,
        /// <summary>
        /// Determines the negative precision.
        /// </summary>
        NegativePrecision,
        /// <summary>
        /// Determines the negative recall.
        /// </summary>
        NegativeRecall,
        /// <summary>
        /// Determines the F1 score.
        /// </summary>
        F1Score,
        /// <summary>
        /// Determines the area under precision-recall curve.
        /// </summary>
        AreaUnderPrecisionRecallCurve,
        /// <summary>
        /// Determines the log-loss.
        /// </summary>
        LogLoss,
        /// <summary>
        /// Determines the log-loss reduction.
        /// </summary>
        LogLossReduction,
        /// <summary>
        /// Determines the entropy.
        /// </summary>
        Entropy
    }
}
