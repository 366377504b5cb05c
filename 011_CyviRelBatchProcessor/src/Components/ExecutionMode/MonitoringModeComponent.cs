namespace CyviRel.BatchProcessor.Components.ExecutionMode
{
    using System;
    using System.Collections.Generic;
    using CyviRel.BatchProcessor.Components.Interfaces;
    using CyviRel.BatchProcessor.Components.State;
    using CyviRel.BatchProcessor.Models;
    using CyviRel.Extensibility.Applications;
    using CyviRel.Extensibility.Framework;
    using CyviRel.Extensibility.Framework.Applications;
    using CyviRel.Extensibility.Framework.IntelligenceServices.Declaration;

    /// <summary>
    /// Monitoring mode component.
    /// </summary>
    /// <typeparam name="TInstanceModel">Instance model type.</typeparam>
    /// <typeparam name="TConfig">Configuration type.</typeparam>
    public class MonitoringModeComponent<TInstanceModel, TConfig> : ExecutionModeComponentBase<TInstanceModel, TConfig>
        where TInstanceModel : class, IInstanceModel
        where TConfig : class, IIntelligenceComponentConfiguration, new()
    {
        /// <summary>
        /// Monitoring interval in minutes.
        /// </summary>
        protected int monitoringInterval;

        /// <summary>
        /// Check interval in milliseconds.
        /// </summary>
        protected readonly int checkIntervalMs = 20000; // 20 seconds

        /// <summary>
        /// Number of monitoring cycles completed.
        /// </summary>
        protected static UInt64 elapsedSeconds;

        /// <summary>
        /// Creates instance of the <see cref="MonitoringModeComponent{TInstanceModel, TConfig}"/> class.
        /// </summary>
        /// <param name="monitoringInterval">Monitoring interval.</param>
        public MonitoringModeComponent(int monitoringInterval)
        {
            this.monitoringInterval = monitoringInterval;
        }

        /// <inheritdoc/>
        public override void CompleteCycle(
            TInstanceModel instanceModel,
            IOperationContext operationContext,
            BatchProcessorApplication<TConfig> application,
            IBatchProcessorComponent component,
            Action<TInstanceModel> logAndSendMetrics)
        {
            // The counter is static, so it is shared by every instance of this generic type with
            // the same type arguments. The lock serializes the increment only among callers that
            // share this lockObject.
            lock (this.lockObject)
            {
                // When the counter reaches its maximum it wraps to 0 instead of overflowing, and 0
                // counts as an interval boundary in HasNMinutesPassed.
                if (elapsedSeconds == UInt64.MaxValue)
                {
                    elapsedSeconds = 0;
                }
                else
                {
                    elapsedSeconds++;
                }

                var appContext = ((VaultApplication)application).ApplicationContext;

                bool isEvaluation = instanceModel.State.RunState == RunStateEnum.DryRun;

                // Getting task count
                uint tasks = isEvaluation ? 0 : this.UpdateTasksRemaining(instanceModel, appContext);

                if (isEvaluation)
                {
                    // Finish evaluation.
                    if (instanceModel.State.EvaluationState.CompletionTime == DateTime.MinValue)
                    {
                        this.FinishEvaluation(instanceModel, component, appContext, logAndSendMetrics);
                    }
                }
                else
                {
                    lock (instanceModel.LockObject)
                    {
                        // A last-modified search starts only on an interval boundary, after the
                        // first full retrieval, when no last-modified search is pending, and when
                        // the task queue is empty. This stops searches from piling up on
                        // unfinished work.
                        if (this.HasNMinutesPassed() && this.CanSearchLastModified(instanceModel) && tasks == 0)
                        {
                            var managedObjectsSearchParams = new ManagedObjectsSearchParams
                            {
                                IsEvaluation = false,
                                StartFromBeginning = false,
                                CheckDuplicates = false,
                                SkipAddingAnalyzed = false,
                                ProcessEmptyFiles = false,
                                SearchLastModified = true
                            };

                            // Monitoring mode also only refreshes the object versions
                            this.RunVaultManagedObjects(instanceModel, operationContext, application, managedObjectsSearchParams, BuildScenarioCompletedMessage);
                        }
                    }
                }
            }
        }

        /// <inheritdoc/>
        public override void ResumeSearch(TInstanceModel instanceModel, IOperationContext operationContext, BatchProcessorApplication<TConfig> application, Func<string, bool> componentCheck, Func<TInstanceModel, string> logMessageFunction)
        {
            if (!componentCheck(instanceModel.InstanceId))
            {
                return;
            }

            if (instanceModel.ConfigCanBeNull as TConfig == null)
            {
                return;
            }

            bool isEvaluation = instanceModel.State.RunState == RunStateEnum.DryRun;

            // Only the vault is set up as a retrieval target here.
            var retrievalTargets = new List<string>()
                {
                    "Vault"
                };

            // Setting retrieval target states
            instanceModel.State.ScenarioState.PopulateTargetStates(retrievalTargets);

            // For scenario monitoring, manually control the task queue size.
            instanceModel.State.RunningOnThisNode = true;
            if (!isEvaluation)
            {
                // Until the first managed retrieval completes, processors are registered with
                // concurrency 0 so nothing runs. After that, -1 requests the default concurrency.
                if (instanceModel.State.ScenarioState.ManagedRetrievalCompletionTime == DateTime.MinValue)
                {
                    // Keep processors disabled so preexisting processors go away.
                    instanceModel.RegisterConcurrentProcessors(((VaultApplication)application).ApplicationContext, 0);
                }
                else
                {
                    instanceModel.RegisterConcurrentProcessors(((VaultApplication)application).ApplicationContext, -1);
                }

                // Other nodes are told about the registration. Dry runs skip this because they do
                // not register processors.
                application.BroadcastRegisterProcessors(instanceModel.InstanceId);
            }

            // Run the search in the subscription if there is no retrieval time.
            if ((isEvaluation && instanceModel.State.EvaluationState.ManagedRetrievalCompletionTime == DateTime.MinValue)
             || (!isEvaluation && instanceModel.State.ScenarioState.ManagedRetrievalCompletionTime == DateTime.MinValue))
            {
                var managedObjectsSearchParams = new ManagedObjectsSearchParams
                {
                    CheckDuplicates = false,
                    IsEvaluation = isEvaluation,
                    SkipAddingAnalyzed = false,
                    ProcessEmptyFiles = false,
                    // A ResumeSearch with a LastModifiedRetrievalStartTime indicates resume monitoring mode
                    SearchLastModified = instanceModel.State.ScenarioState.LastModifiedRetrievalStartTime != default,
                    StartFromBeginning = false
                };
                this.RunVaultManagedObjects(instanceModel, operationContext, application, managedObjectsSearchParams, logMessageFunction);
            }
        }

        /// <summary>
        /// Can search the last modified index file versions in the vault?
        /// </summary>
        /// <param name="instanceModel">Instance model.</param>
        /// <returns>True if we are in the correct state from which to start a last modified object versions index search, else false.</returns>
        protected bool CanSearchLastModified(TInstanceModel instanceModel)
        {
            DateTime retrievalStartDate = instanceModel.State.ScenarioState.LastModifiedRetrievalStartTime;
            // A nonzero LastModifiedRetrievalStartTime means a last-modified search is already
            // under way, so another one must not start.
            return
                instanceModel.State.ScenarioState.ManagedRetrievalCompletionTime != DateTime.MinValue
                // Ensure the LastModifedRetrievalStartTime is not set, it is only set at the beginning and reset at the last modified retrieval start.
                && retrievalStartDate == DateTime.MinValue;
        }

        /// <summary>
        /// Determines if n minutes have passed.
        /// </summary>
        /// <returns>True if n minutes have passed.</returns>
        protected bool HasNMinutesPassed()
        {
            // This counts cycles, not seconds. The divisor is the number of 20-second checks per
            // interval; for example, 5 minutes gives 5*60*1000/20000 = 15. An interval under 20
            // seconds' worth makes the divisor 0 and throws DivideByZeroException.
            if ((elapsedSeconds % (uint)(this.monitoringInterval * 60 * 1000 / this.checkIntervalMs)) == 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
