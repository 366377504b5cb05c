/*
 * Contract for a component that trains a classifier model on request, exposes its dashboard data
 * and training thresholds, and can delete the model or cancel running tasks.
 */
using CyviRel.ExternalConnectors.SmartClassifier.Indexer.Dashboard;
using CyviRel.Extensibility.Applications;
using System.Threading.Tasks;

namespace CyviRel.ExternalConnectors.SmartClassifier.Indexer
{
	public interface IAutoTrainer
	{
		ClassifierIndexerServiceDashboardData DashboardData { get; }
		uint TargetTrainingSamplesPerClass { get; set; }
		uint MinimumTrainingSamplesPerClass { get; set; }
		Task DeleteModelAsync();
		double MinimumClassifiableObjectsPortion { get; set; }
		double FMeasureThreshold { get; set; }
		string Language { get; set; }
		bool IsClassTrainer { get; }

		void RequestTraining(IOperationContext operationContext);
		void CancelTasks();
	}
}
