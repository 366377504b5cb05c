using CyviRel.ServerBackends.MetadataPredictor.Client.Model;
using CyviRel.ServerBackends.MetadataPredictor.Client;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.SmartMetadata.Dashboard.Model
{
    /// <summary>
    /// Status of a single metadata prediction model with additional data shown in a dashboard
    /// </summary>
    public class DashboardModelStatus : ModelStatus
    {
        /// <summary>
        /// client-side name of the property of the predicted model
        /// </summary>
        public string PropertyName { get; set; }

        /// <summary>
        /// client-side name of the class of the predicted model
        /// </summary>
        public string ClassName { get; set; }

        /// <summary>
        /// Local status, derived from model training status - train of finished training.
        /// </summary>
        public LocalStatusType LocalStatus { get; set; }

        /// <summary>
        /// Validation results of the patterns used for the model
        /// </summary>
        public List<PatternValidation> PatternStatuses { get; }

        /// <summary>
        /// Empty constructor for serialization
        /// </summary>
        public DashboardModelStatus()
        {
            // Set here because the property has no setter; the copying constructor chains to this
            // one so the list is never null.
            this.PatternStatuses = new List<PatternValidation>();
        }

        /// <summary>
        /// Initializes an instance copying the status information from the given model server status object
        /// </summary>
        /// <param name="source">status as provided in general services</param>
        public DashboardModelStatus(ModelStatus source)
            : this()
        {
            // Every server field is copied one by one; a field added to ModelStatus stays at its
            // default here until it is copied too.
            this.PropertyId = source.PropertyId;
            this.ClassId = source.ClassId;
            this.ClassPropertyId = source.ClassPropertyId;
            this.LanguageId = source.LanguageId;
            this.Status = source.Status;
            this.PositionInQueue = source.PositionInQueue;
            this.LastModified = source.LastModified;
            this.LastTrained = source.LastTrained;
            this.TrainingTimeMillis = source.TrainingTimeMillis;
            this.DocumentCount = source.DocumentCount;
            this.PositiveInstanceCount = source.PositiveInstanceCount;
            this.NegativeInstanceCount = source.NegativeInstanceCount;
            this.Mappability = source.Mappability;
            this.SingleInstanceRatio = source.SingleInstanceRatio;
            this.AreaUnderRocCurve = source.AreaUnderRocCurve;
            this.Accuracy = source.Accuracy;
            this.PositivePrecision = source.PositivePrecision;
            this.PositiveRecall = source.PositiveRecall;
            this.NegativePrecision = source.NegativePrecision;
            this.NegativeRecall = source.NegativeRecall;
            this.F1Score = source.F1Score;
            this.AreaUnderPrecisionRecallCurve = source.AreaUnderPrecisionRecallCurve;
            this.LogLoss = source.LogLoss;
            this.LogLossReduction = source.LogLossReduction;
            this.Entropy = source.Entropy;

            // Groups server training states into the few local states the dashboard shows, for
            // example Error becomes ModelUnavailable.
            switch (source.Status)
            {
                case CyviRel.ServerBackends.MetadataPredictor.Client.StatusType.Success:
                case CyviRel.ServerBackends.MetadataPredictor.Client.StatusType.Rule:
                    this.LocalStatus = LocalStatusType.ModelAvailable;
                    break;
                case CyviRel.ServerBackends.MetadataPredictor.Client.StatusType.Error:
                case CyviRel.ServerBackends.MetadataPredictor.Client.StatusType.NotEnoughSamples:
                case CyviRel.ServerBackends.MetadataPredictor.Client.StatusType.Invalid:
                    this.LocalStatus = LocalStatusType.ModelUnavailable;
                    break;
                case CyviRel.ServerBackends.MetadataPredictor.Client.StatusType.Queued:
                case CyviRel.ServerBackends.MetadataPredictor.Client.StatusType.Training:
                    this.LocalStatus = LocalStatusType.QueuedOrTraining;
                    break;
                // Any server status not listed above, including ones added later, is shown as
                // merely Configured, so HasTrainingCompleted is false for it.
                default:
                    this.LocalStatus = LocalStatusType.Configured;
                    break;
            }
        }

        /// <summary>
        /// True if training has finished
        /// </summary>
        public bool HasTrainingCompleted => this.LocalStatus == LocalStatusType.ModelAvailable || this.LocalStatus == LocalStatusType.ModelUnavailable;
    }
}
