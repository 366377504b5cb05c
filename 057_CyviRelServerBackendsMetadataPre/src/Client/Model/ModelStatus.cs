using System;

namespace CyviRel.ServerBackends.MetadataPredictor.Client.Model
{
    /// <summary>
    /// Holds metadata about models for a specific language-class pair
    /// </summary>
    public class ModelStatus
    {
        /// <summary>
        /// The attribute type ID.
        /// </summary>
        /// <value>The attribute type ID.</value>
        public int PropertyId { get; set; }

        /// <summary>
        /// The class ID.
        /// </summary>
        /// <value>The class ID.</value>
        public int ClassId { get; set; }

        /// <summary>
        /// The class property ID.
        /// </summary>
        /// <value>The class property ID.</value>
        public int ClassPropertyId { get; set; } = 100;

        /// <summary>
        /// The language ID.
        /// </summary>
        /// <value>The language ID.</value>
        public string LanguageId { get; set; }

        /// <summary>
        /// The model status.
        /// </summary>
        /// <value>The model status.</value>
        public StatusType Status { get; set; }

        /// <summary>
        /// The queue position. Only applicable if status = QUEUED.
        /// </summary>
        /// <value>The queue position.</value>
        public long PositionInQueue { get; set; }

        /// <summary>
        /// The last modified.
        /// </summary>
        /// <value>The last modified.</value>
        public DateTime LastModified { get; set; }

        /// <summary>
        /// The last trained.
        /// </summary>
        /// <value>The last trained.</value>
        public DateTime LastTrained { get; set; }

        /// <summary>
        /// The training time millis.
        /// </summary>
        /// <value>The training time millis.</value>
        public long TrainingTimeMillis { get; set; }

        /// <summary>
        /// The document count.
        /// </summary>
        /// <value>The document count.</value>
        public int DocumentCount { get; set; }

        /// <summary>
        /// The positive instance count.
        /// </summary>
        /// <value>The positive instance count.</value>
        public int PositiveInstanceCount { get; set; }

        /// <summary>
        /// The negative instance count.
        /// </summary>
        /// <value>The negative instance count.</value>
        public int NegativeInstanceCount { get; set; }

        /// <summary>
        /// The mappability.
        /// </summary>
        /// <value>The mappability.</value>
        public double Mappability { get; set; }

        /// <summary>
        /// The single instance ratio.
        /// </summary>
        /// <value>The single instance ratio.</value>
        public double SingleInstanceRatio { get; set; }

        /// <summary>
        /// The area under ROC curve.
        /// </summary>
        /// <value>The area under ROC curve.</value>
        public double AreaUnderRocCurve { get; set; }

        /// <summary>
        /// The accuracy.
        /// </summary>
        /// <value>The accuracy.</value>
        public double Accuracy { get; set; }

        /// <summary>
        /// The positive precision.
        /// </summary>
        /// <value>The positive precision.</value>
        public double PositivePrecision { get; set; }

        /// <summary>
        /// The positive recall.
        /// </summary>
        /// <value>The positive recall.</value>
        public double PositiveRecall { get; set; }

        /// <summary>
        /// The negative precision.
        /// </summary>
        /// <value>The negative precision.</value>
        public double NegativePrecision { get; set; }

        /// <summary>
        /// The negative recall.
        /// </summary>
        /// <value>The negative recall.</value>
        public double NegativeRecall { get; set; }

        /// <summary>
        /// The f1 score.
        /// </summary>
        /// <value>The f1 score.</value>
        public double F1Score { get; set; }

        /// <summary>
        /// The area under precision-recall curve.
        /// </summary>
        /// <value>The area under precision-recall curve.</value>
        public double AreaUnderPrecisionRecallCurve { get; set; }

        /// <summary>
        /// The log loss.
        /// </summary>
        /// <value>The log loss.</value>
        public double LogLoss { get; set; }

        /// <summary>
        /// The log loss reduction.
        /// </summary>
        /// <value>The log loss reduction.</value>
        public double LogLossReduction { get; set; }

        /// <summary>
        /// The entropy.
        /// </summary>
        /// <value>The entropy.</value>
        public double Entropy { get; set; }

        /// <summary>
        /// Empty constructor.
        /// </summary>
        public ModelStatus()
        {
        }

        /// <summary>
        /// Clones the source model status.
        /// </summary>
        /// <param name="source">The source model status.</param>
        public ModelStatus(ModelStatus source)
        {
            // Every property is copied by value, and LanguageId is the only reference copied. Add
            // any new property here too, or clones will silently keep its default. A null source
            // throws NullReferenceException on the first line.
            Accuracy = source.Accuracy;
            AreaUnderPrecisionRecallCurve = source.AreaUnderPrecisionRecallCurve;
            AreaUnderRocCurve = source.AreaUnderRocCurve;
            ClassPropertyId = source.ClassPropertyId;
            ClassId = source.ClassId;
            DocumentCount = source.DocumentCount;
            Entropy = source.Entropy;
            F1Score = source.F1Score;
            LanguageId = source.LanguageId;
            LastModified = source.LastModified;
            LastTrained = source.LastTrained;
            LogLoss = source.LogLoss;
            LogLossReduction = source.LogLossReduction;
            Mappability = source.Mappability;
            NegativeInstanceCount = source.NegativeInstanceCount;
            NegativePrecision = source.NegativePrecision;
            NegativeRecall = source.NegativeRecall;
            PositiveInstanceCount = source.PositiveInstanceCount;
            PositivePrecision = source.PositivePrecision;
            PositiveRecall = source.PositiveRecall;
            // PositionInQueue is copied whatever the status is, so a clone keeps a stale queue
            // position unless the caller resets it.
            PositionInQueue = source.PositionInQueue;
            PropertyId = source.PropertyId;
            SingleInstanceRatio = source.SingleInstanceRatio;
            Status = source.Status;
            TrainingTimeMillis = source.TrainingTimeMillis;
        }
    }

}
