using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyviRel.AIVaultAppFramework.Models;
using CyviRel.BatchProcessor.Configuration;
using CyviRel.BatchProcessor.Configuration.Interfaces;
using CyviRel.BatchProcessor.ObjectAnalyzer.Instructions;
using CyviRel.Extensibility.Applications;
using SolviVio.AppTasks;
using SolviVio.Configuration.Logging;
using MFilesAPI;
using NLog.Targets;

namespace CyviRel.BatchProcessor.Components.Interfaces
{
	/// <summary>
	/// Batch processor instance model
	/// </summary>
	public interface IInstanceModel
    {
        /// <summary>
        /// Callers that change this model's shared state take LockObject so that readers see
        /// consistent values.
        /// </summary>
        ILogger Logger { get; }
        object LockObject { get; }

        /// <summary>
        /// M-Files Instance Id of this instance
        /// </summary>
        string InstanceId { get; }

        /// <summary>
        /// Identifier of the concurrent queue
        /// </summary>
        string ConcurrentQueueId { get; }

        /// <summary>
        /// Are processors created ?
        /// </summary>
        bool AreConcurrentProcessorsRegistered { get; set; }

        /// <summary>
        /// Configuration of this instance
        /// </summary>
        IBatchConfiguration ConfigCanBeNull { get; }

        /// <summary>
        /// Configuration of custom setting based on the scenario
        /// </summary>
        CustomConfiguration ExecutableCustomConfigurationByScenario { get; set; }

        /// <summary>
        /// State of this instance
        /// </summary>
        IInstanceState State { get; }

        /// <summary>
        /// Reference to the manager of instance models
        /// </summary>
        IInstanceModelManager InstanceModelManager { get; }

		/// <summary>
		/// Processor for set metadata tasks; it is settable so it can be replaced when the
		/// processors are registered again.
		/// </summary>
		TaskProcessor SetMetadataTaskProcessor { get; set; }

		/// <summary>
		/// Token source for this instance's background work; it is settable so a new one can be
		/// created after an earlier one was cancelled.
		/// </summary>
		CancellationTokenSource CancellationTokenSource { get; set; }

		/// <summary>
		/// Resets the state and sets instanceState is corrupted flag to false, also checks to see if state file is in the
		/// vault and deletes it if it is.
		/// </summary>
		void ResetInstanceState();

		/// <summary>
		/// Resets the evaluation state of run and sets the configuration cache to null
		/// </summary>
		void ResetEvaluation();

		/// <summary>
		/// Resets state and the configuration cache then initializes these and saves state
		/// </summary>
		void ResetScenario();

		/// <summary>
		/// Reports whether the current job has finished for this instance.
		/// </summary>
		bool IsJobCompleted();

		/// <summary>
		/// Retrieval progress of the current job, as a percentage.
		/// </summary>
		int GetRetrievalCompletionPercentage();

		/// <summary>
		/// Adds to the running total of bytes analysed; the argument is a byte count.
		/// </summary>
		void IncrementDataAnalyzed(long fBytes);

		/// <summary>
		/// Records a failure against the object it happened on.
		/// </summary>
		void AddError(ObjID objId, Exception e);

		/// <summary>
		/// Creates background tasks to do anything that is not yet registered
		/// </summary>
		void RegisterConcurrentProcessors(IApplicationContext applicationContext, int maxConcurrency = -1);

		/// <summary>
		/// Unregisters all processors
		/// </summary>
		/// <param name="destroy">Destroys the tasks when true, just suspends certains processors when false</param>
		/// <returns></returns>
		Task<bool> UnregisterProcessorsAsync(bool destroy = false);

		/// <summary>
		/// In-memory log target that feeds the dashboard; its length is limited by
		/// DashboardMessageQueueLength.
		/// </summary>
		MemoryTarget DashboardLogMemory { get; }

        IList<LogEntry> GetDashboardLogs();

		/// <summary>
		/// Connects the forms
		/// </summary>
		void Connect(IApplicationContext applicationContext);

        /// <summary>
        /// Disconnect the forms
        /// </summary>
        void Disconnect(IApplicationContext applicationContext);

        /// <summary>
        /// Procedural instruction
        /// </summary>
        Procedure ProcedureInstruction { get; set; }

        /// <summary>
        /// Determines whether this instance can finish.
        /// </summary>
        /// <param name="component">The component.</param>
        /// <returns>
        ///   <c>true</c> if this instance can finish; otherwise, <c>false</c>.
        /// </returns>
        bool CanFinish<TInstanceModel, TConfig>(BatchProcessorComponent<TConfig> component)
            where TConfig : class, CyviRel.Extensibility.Framework.IntelligenceServices.Declaration.IIntelligenceComponentConfiguration, new();
    }
}
