/*
 * Copies a model status into dashboard form. Each class status is wrapped as a
 * DashboardClassStatus, so its class id gets parsed, and the model-level counts, scores, training
 * start and deployment flag are copied.
 */
using CyviRel.ServerBackends.ClassifierClient;

namespace CyviRel.SmartMetadata.Dashboard.Model
{
    public class DashboardClassifierModelStatus : ModelStatus
    {
        public DashboardClassifierModelStatus(ModelStatus source)
        {
            foreach(var classStatus in source.Classes)
                Add(new DashboardClassStatus(classStatus));
            FalseNegatives = source.FalseNegatives;
            FalsePositives = source.FalsePositives;
            FMeasure = source.FMeasure;
            Precision = source.Precision;
            Recall = source.Recall;
            TrainingStarted = source.TrainingStarted;
            TrueNegatives = source.TrueNegatives;
            TruePositives = source.TruePositives;
            WasDeployed = source.WasDeployed;
        }
    }
}
