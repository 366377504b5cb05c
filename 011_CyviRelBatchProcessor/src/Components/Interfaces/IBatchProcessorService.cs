using System.Collections.Generic;
using CyviRel.BatchProcessor.Helpers.Directives;
using CyviRel.Extensibility.Applications;
using SolviVio.AppTasks;
using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Configuration.Interfaces.Domain;

namespace CyviRel.BatchProcessor.Components.Interfaces
{
	/// <summary>
	/// Batch Processor service so that the service can be started and stop MFiles functions
	/// </summary>
	public interface IBatchProcessorService
	{
		/// <summary>
		/// Object that manages the instance models
		/// </summary>
		IInstanceModelManager InstanceModelManager { get; set; }

		/// <summary>
		/// Adds a diagnostic message for the instance.
		/// </summary>
		void AddMsg(string instanceId, string msg);

		/// <summary>
		/// Call back from M-Files to save configuration, this receives all instances configured
		/// </summary>
		string SaveConfigurationExtensionMethodImpl(IOperationContext operationContext, string instanceId, Dictionary<string, object> inputs);

		/// <summary>
		/// This is a call back from M-Files to execute a custom extension method
		/// </summary>
		string ExecuteCustomExtensionMethod(IOperationContext operationContext, string instanceId, string method, Dictionary<string, object> inputs);

        /// <summary>
        /// Gets the configuration sub-domain commands for the given instance.
        /// </summary>
        List<IConfigurationDomainCommand> GetServiceSubDomainCommands(string instanceId);
        
        /// <summary>
		/// This is a call back from M-Files to get the configuration schema
		/// </summary>
		string GetSchemaExtensionMethodImpl(IOperationContext operationContext, string instance, Dictionary<string, object> inputs);

		/// <summary>
		/// Creates a concurrent queue with automatic concurrency and Automatic cleanup.
		/// </summary>
		/// <returns>True if a queue was created.</returns>
		bool RegisterInstanceConcurrentQueue(string queueId, List<Processor> processors, TaskQueueSettings settings);

		/// <summary>
		/// Set metadata task queue task in M-Files
		/// </summary>
		/// <param name="job">The job</param>
		void SetMetadataTask(ITaskProcessingJob<SetMetadataDirective> job);

		/// <summary>
		/// Set metadata with metametadata task queue task in M-Files
		/// </summary>
		/// <param name="job">The job</param>
		void SetMetadataWithMetametadataTask(ITaskProcessingJob<SetMetadataWithMetametadataDirective> job);

		/// <summary>
		/// Analyze objects task queue task in M-Files
		/// </summary>
		/// <param name="job">The job</param>
		void AnalyzeObjectsTask(ITaskProcessingJob<AnalyzeObjectsDirective> job);

		/// <summary>
		/// Register task queue task in M-Files
		/// </summary>
		/// <param name="job">The job</param>
		void RegisterTaskQueuesTask(IBroadcastProcessingJob<InstanceDirective> job);

		/// <summary>
		/// Unregister task queue task in M-Files
		/// </summary>
		/// <param name="job">The job</param>
		void UnregisterTaskQueuesTask(IBroadcastProcessingJob<InstanceDirective> job);
	}
}
