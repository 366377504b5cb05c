using System;
using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.BatchProcessor.Components.State;
using CyviRel.BatchProcessor.Models;
using MFilesAPI;
using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.IntelligenceServices.Declaration;
using SolviVio.Common;
using CyviRel.BatchProcessor.Helpers;
using Ex = System.Runtime.CompilerServices.ExtensionAttribute;
using NLog;
using CyviRel.BatchProcessor.Helpers.Directives;

namespace CyviRel.BatchProcessor.Components.ExecutionMode
{
    /// <summary>
    /// Execution mode component that
    /// uses the "classic" finite-period analysis method, where each execution cycle is finite
    /// by design, and is completed once all files are analyzed. AutoRefresh requires 
    /// a repeated search and is not really designed for the classic method.
    /// </summary>
    public class FiniteModeComponent<TInstanceModel, TConfig> : ExecutionModeComponentBase<TInstanceModel, TConfig>
        where TInstanceModel : class, IInstanceModel
        where TConfig : class, IIntelligenceComponentConfiguration, new()
    {

        /// <summary>
        /// Main method called by the event handler on <see cref="IBatchProcessorComponent{TInstance}.TimerTicked"/>.
        /// Determines whether the evaluation/scenario has completed, and if so, calls the appropriate 
        /// cleanup/finalization methods (via FinishEvaluation/FinishScenario)
        /// </summary>
        public override void CompleteCycle(
            TInstanceModel instanceModel,
            IOperationContext operationContext,
            BatchProcessorApplication<TConfig> application,
            IBatchProcessorComponent component,
            Action<TInstanceModel> logAndSendMetrics)
        {
            // The cast assumes that the application derives from VaultApplication. Any other type
            // throws InvalidCastException.
            var applicationContext = ((VaultApplication)application).ApplicationContext;

            var isEvaluation = instanceModel.State.RunState == RunStateEnum.DryRun;

            // Evaluations never queue tasks, so the queue is not queried and the count is taken as
            // 0.
            var tasksRemaining = isEvaluation
                ? 0
                : UpdateTasksRemaining(instanceModel, applicationContext);

            if(isEvaluation)
            {
                if (instanceModel.State.EvaluationState.CompletionTime == DateTime.MinValue)
                {
                    FinishEvaluation(instanceModel, component, applicationContext, logAndSendMetrics);
                }
            }
            else
            {
                // The scenario finishes only once the queues are empty. A failed count also reads
                // as 0.
                if (instanceModel.State.ScenarioState.CompletionTime == DateTime.MinValue &&
                tasksRemaining == 0)
                {
                    FinishScenario(instanceModel, component, applicationContext, application, logAndSendMetrics);
                }
            }

        }

        public override void ResumeSearch(
            TInstanceModel instanceModel,
            IOperationContext operationContext,
            BatchProcessorApplication<TConfig> application,
            Func<string, bool> componentCheck,
            Func<TInstanceModel, string> logMessageFunction)
        {
            if (!componentCheck(instanceModel.InstanceId))
            {
                return;
            }

            if (instanceModel.ConfigCanBeNull is not TConfig config)
            {
                return;
            }

            bool isEvaluation =
            instanceModel.State.RunState == RunStateEnum.DryRun;

            var targets = new System.Collections.Generic.List<string>() { "Vault" };
            instanceModel.State.ScenarioState.PopulateTargetStates(targets);

            // Set without taking the lock, unlike the start methods.
            instanceModel.State.RunningOnThisNode = true;
            if (!isEvaluation)
            {
                // there is an issue here. If Managed Retrieval is not complete,
                // there may have been Segments retrieved that are currently being processed, or are now in the queue waiting for processing.
                // If we run with intention to process all objects from the beginning, we will sooner or later get into a problem of processors being unregistered by one of these late arriving tasks.
                // so, we will only run the search if managed retrieval is  NOT complete. Otherwise we assume that the search is actually complete and only the queued tasks need to be processed.
                if (instanceModel.State.ScenarioState.ManagedRetrievalCompletionTime == DateTime.MinValue)
                {
                    // Managed retrieval is incomplete, so processors start in the search-time mode
                    // (0). Otherwise the search is done and they go straight to the -1 mode used
                    // for draining the queue.
                    instanceModel.RegisterConcurrentProcessors(((VaultApplication)application).ApplicationContext, 0);
                }
                else
                {
                    instanceModel.RegisterConcurrentProcessors(((VaultApplication)application).ApplicationContext, -1);
                }
                application.BroadcastRegisterProcessors(instanceModel.InstanceId); // register for all nodes in the cluster
            }


            // A search that has already completed is not run again, so tasks queued by earlier
            // segments are not queued a second time.
            if (
                (isEvaluation && instanceModel.State.EvaluationState.ManagedRetrievalCompletionTime == DateTime.MinValue) ||
                (!isEvaluation && instanceModel.State.ScenarioState.ManagedRetrievalCompletionTime == DateTime.MinValue)
                )
            {
       

                var searchParams = new ManagedObjectsSearchParams()
                {
                    CheckDuplicates = false,
                    IsEvaluation = isEvaluation,
                    SkipAddingAnalyzed = false,
                    ProcessEmptyFiles = false,
                    SearchLastModified = false,
                    StartFromBeginning = false
                };

                RunVaultManagedObjects(
                    instanceModel,
                    operationContext,
                    application,
                    searchParams,
                    logMessageFunction);
            }
        }
      
    }
}
