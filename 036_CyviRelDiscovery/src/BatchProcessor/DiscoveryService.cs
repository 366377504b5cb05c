/*
 * Runs discovery instances, each a configured batch run that retrieves objects from the vault or
 * from external repositories, analyses their files and writes suggested metadata back.
 * ExecuteCustomExtensionMethod dispatches dashboard commands. It acts locally on a single node or
 * on the main node, and otherwise queues the command for another node. Retrieved versions pass
 * through DiscoveryObjectVersions into concurrent-queue batches, and AnalyzeObjectsTask calls back
 * into the AnalyzeObject command, which runs FullAnalysisAsync. Timers started in Start drive
 * NodeStatusCheck, which tracks the main-node role and finishes runs, and VaultResumeCheck, which
 * restarts search-based retrieval. Per-instance state lives in instance models and changes under
 * each model's LockObject.
 */
using CommandHelper = CyviRel.Discovery.Helpers.CommandHelper;
using CyviRel.AIVaultAppFramework.Helpers;
using CyviRel.BatchProcessor.Analytics;
using CyviRel.BatchProcessor.Components;
using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.BatchProcessor.Components.State;
using CyviRel.BatchProcessor.Configuration;
using CyviRel.BatchProcessor.Configuration.Interfaces;
using CyviRel.BatchProcessor.Helpers;
using CyviRel.BatchProcessor.Helpers.Directives;
using CyviRel.BatchProcessor.Models;
using CyviRel.BatchProcessor.Scenarios;
using CyviRel.BatchProcessor.Scenarios.Configuration;
using CyviRel.Discovery.Analytics;
using AnalyticsService = CyviRel.BatchProcessor.Analytics.AnalyticsService;
using CyviRel.Discovery.BatchProcessor.Components;
using CyviRel.Discovery.BatchProcessor.Configuration;
using CyviRel.Discovery.BatchProcessor.Scenarios;
using CyviRel.Discovery.Dashboards;
using CyviRel.Discovery.Helpers;
using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.Extensibility.IntelligenceServices;
using SolviVio.AppTasks;
using SolviVio.Common;
using SolviVio.Configuration;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.JsonEditor;
using MFilesAPI;
using PropertyValue = MFilesAPI.PropertyValue;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ILogger = SolviVio.Configuration.Logging.ILogger;
using ObjectType = CyviRel.BatchProcessor.Configuration.ObjectType;

namespace CyviRel.Discovery.BatchProcessor
{
  /// <summary>
  /// Built on the batch processor base for DiscoveryConfiguration, it also hands object indexers to
  /// the framework through ObjectIndexers. Instance models come from InstanceModelManager, which
  /// Initialize sets, and components are kept per instance through AddOrReplace and
  /// TryGetComponent.
  /// </summary>
  public class DiscoveryService
    : BatchProcessorService<DiscoveryConfiguration>,
      CyviRel.Extensibility.ObjectIndexer.IObjectIndexerService,
      CyviRel.Extensibility.Applications.IService
  {
    /// <summary>
    /// Sends the start and completion events. It is created once in the constructor with the
    /// discovery analytics category and used by Run and FinishScenario.
    /// </summary>
    private readonly AnalyticsService AnalyticsService;

    #region Constants

    /// <summary>
    /// Returned by Guid. When the service calls its own extension methods through the vault, this
    /// value is passed as the service identifier, and it also goes to the summary dashboard.
    /// </summary>
    public static readonly Guid ServiceGuid = new Guid("E7C25E71-C19D-4C62-833E-AEB33AE140E9");
    public static readonly string ServiceName = "M-Files Discovery";

    #endregion Constants

    #region Constructors

    /// <summary>
    /// The analytics service is built in the body because it reads ApplicationContext, which is
    /// available once the base constructor has run.
    /// </summary>
    public DiscoveryService(IOperationContext operationContext, Application application) : base(operationContext, application)
    {
      this.AnalyticsService = new AnalyticsService(
        this.ApplicationContext,
        CyviRel.AIVaultAppFramework.Analytics.AIAnalyticsCategories.Discovery);
    }

    #endregion Constructors

    #region CyviRel Discovery v1.x Lifecycle Methods

    /// <summary>
    /// Handles one dashboard command for one instance. The branches are separate ifs, so flags set
    /// by a branch are acted on by the shared tail. appIsEvaluating makes the tail reset indexer
    /// state. appIsRunning makes it refresh indexers. appStateToBeSet defers the new run state to
    /// ResetAndRefreshIndexers on the main node. In a crawler setup on a non-main node, the control
    /// branches queue the command instead and return a fresh dashboard.
    /// </summary>
    public override string ExecuteCustomExtensionMethod(IOperationContext operationContext, string instanceId, string method, Dictionary<string, object> inputs)
    {
      // Matching uses Contains against each configured key, so any method string that contains a
      // key is handled here, and everything else goes to the base implementation. The later
      // branches compare the full action command exactly.
      if (!CommandHelper.DiscoveryConfiguredCommands.Keys.Any(x => method.Contains(x)))
      {
        return base.ExecuteCustomExtensionMethod(operationContext, instanceId, method, inputs);
      }
      // A missing component, model, configuration or state of the expected type gives an empty
      // string rather than an exception, and the command then does nothing.
      if (!this.TryGetComponent<DiscoveryComponent>(instanceId, out var discoveryComponent))
      {
        return string.Empty;
      }
      if (!(this.InstanceModelManager.GetInstanceModel(instanceId) is DiscoveryInstanceModel instanceModel))
      {
        return string.Empty;
      }
      if (!(instanceModel.ConfigCanBeNull is DiscoveryConfiguration configurationMaybeNull))
      {
        return string.Empty;
      }
      if (!(instanceModel.InstanceState is DiscoveryInstanceState discoveryInstanceState))
      {
        return string.Empty;
      }
      var scenarioState = discoveryInstanceState.ScenarioState as DiscoveryScenarioState;
      var configuration = configurationMaybeNull.TargetConfiguration as TargetConfiguration;

      // If the refresh command was chosen, just refresh the dashboard without any further updates.
      var refreshedDashboard = this.RefreshDashboard(instanceId);

      // These flags carry a branch's outcome to the tail of the method. When indexers exist,
      // appRunStateNew is applied there rather than inside the branch, so the run-state change and
      // the indexer refresh happen together.
      var appIsRunning = false;
      var appIsEvaluating = false;
      var appStateToBeSet = false;
      var appStarted = false;
      RunStateEnum appRunStateNew = RunStateEnum.Stopped;
      // True when the configuration does not use the crawler, or when this node is the main node.
      // Example: a crawler configuration with IsMainNode false gives false, so Evaluate, Pause,
      // Start, Restart and both stop commands are queued for another node.
      var isNotClusteredEnvOrIsMain = !configuration.WillUseCrawler() || discoveryInstanceState.IsMainNode;

      // The outdated-app list is built when needed. The first command after a failed or missing
      // retrieval tries again, before the Start and Restart checks below read the result.
      if (!discoveryInstanceState.SuccessfullyRetrievedInstalledVaultApps)
      {
        discoveryInstanceState.GenerateOutdatedVaultAppList(this.ApplicationContext, this.GetConfiguredApplicationGuids(configurationMaybeNull), false);
      }

      // Refresh returns before any other command is checked, and it builds both the dashboard and
      // the command list.
      if (method == CommandHelper.GetActionCommand(CommandHelper.Commands.Refresh))
      {
        return this.RefreshDashboardAndCommandsImpl(operationContext, instanceId);
      }

      if (method == CommandHelper.GetActionCommand(CommandHelper.Commands.Evaluate))
      {
        if (isNotClusteredEnvOrIsMain)
        {
          // Under normal circumstances the evaluation shouldn't still be running when a new one is started.
          if (instanceModel.State.RunState != RunStateEnum.DryRun)
          {
            // RunEvaluation returns true only when an indexer will run. A second Evaluate while
            // RunState is already DryRun is just logged.
            appStarted = this.RunEvaluation(instanceModel, operationContext);
          }
          else
          {
            instanceModel.Logger?.Info($"Previous batch process in progress");
          }

          // If the evaluation was start succesfully, reset and refresh object indexers
          if (appStarted)
          {
            // Indexers are created only when RunEvaluation reports that one will run. The DryRun
            // state is then set at the tail together with the indexer reset, and only if this node
            // is the main node.
            discoveryComponent.CreateIndexers(true, "");
            appRunStateNew = RunStateEnum.DryRun;
            appStateToBeSet = true;
          }
          else
          {
            // No indexer will run, so DryRun is set at once, and NodeStatusCheck later finishes
            // the evaluation once retrieval completes. This path is also taken when RunEvaluation
            // returns false because a repository is unavailable or the configuration is missing,
            // and when an evaluation was already in DryRun.
            lock (instanceModel.LockObject)
            {
              instanceModel.State.RunState = RunStateEnum.DryRun;
            }
          }
        }
        else
        {
          instanceModel.Logger?.Info($"Instructing crawler node to evaluate.");
          // The same command name is queued, with the instance id, for the node that can act on
          // it. The dashboard returned reflects the unchanged local state.
          this.QueueExecutionMethod(instanceModel.CustomExecutionMethodQueueId, instanceId, method);
          return this.RefreshDashboardAndCommandsImpl(operationContext, instanceId);
        }
      }

      if (method == CommandHelper.GetActionCommand(CommandHelper.Commands.Pause))
      {
        if (isNotClusteredEnvOrIsMain)
        {
          // Cancellation and processor unregistering are broadcast, so other nodes stop taking
          // work for the instance as well.
          this.PauseScenario(instanceModel, "Pause");

          // With indexers present, Paused is applied at the tail together with
          // RefreshObjectIndexers. Without indexers, it is set here under the lock.
          if (instanceModel.State.IndexerCount > 0)
          {
            appIsRunning = true;
            appRunStateNew = RunStateEnum.Paused;
          }
          else
          {
            lock (instanceModel.LockObject)
            {
              instanceModel.State.RunState = RunStateEnum.Paused;
            }
          }
        }
        else
        {
          instanceModel.Logger?.Info($"Instructing crawler node to pause.");
          this.QueueExecutionMethod(instanceModel.CustomExecutionMethodQueueId, instanceId, method);
          return this.RefreshDashboardAndCommandsImpl(operationContext, instanceId);
        }
      }

      if (method == CommandHelper.GetActionCommand(CommandHelper.Commands.ResetMetrics))
      {
        // Clears the collected metrics and returns without touching run state or processors.
        instanceModel.State.Metrics.Clear();
        return refreshedDashboard;
      }

      if (method == CommandHelper.GetActionCommand(CommandHelper.Commands.ReRegisterQueues))
      {
        // Registers whichever processors are missing on this node, then broadcasts the
        // registration request to other nodes. A disabled configuration registers nothing locally,
        // but the broadcast is still sent.
        instanceModel.Logger?.Info($"Received request to re-register processors.");
        if (!instanceModel.AreSequentialProcessorsRegistered && configurationMaybeNull.Enabled)
        {
          instanceModel.RegisterSequentialProcessors();
        }
        else if (instanceModel.AreSequentialProcessorsRegistered)
        {
          instanceModel.Logger?.Info($"Sequential processors are already registered.");
        }

        if (!instanceModel.AreConcurrentProcessorsRegistered && configurationMaybeNull.Enabled)
        {
          // Concurrent processors are registered only in the Running state. The second argument is
          // 0 when managed retrieval has not finished and this node runs the retrieval, otherwise
          // -1. RegisterTaskQueuesTask makes the same choice.
          switch (instanceModel.State.RunState)
          {
            case RunStateEnum.Running:
              if (instanceModel.State.ScenarioState.ManagedRetrievalCompletionTime == DateTime.MinValue && instanceModel.State.RunningOnThisNode)
              {
                instanceModel.RegisterConcurrentProcessors(this.ApplicationContext, 0);
              }
              else
              {
                instanceModel.RegisterConcurrentProcessors(this.ApplicationContext, -1);
              }
              break;
          }
        }
        else if (instanceModel.AreSequentialProcessorsRegistered)
        {
          instanceModel.Logger?.Info($"Sequential processors are already registered.");
        }
        this.Application.BroadcastRegisterProcessors(instanceId);
        return refreshedDashboard;
      }

      // Restart acts only when no configured vault app is outdated and the installed-app list was
      // read. Otherwise nothing changes and the earlier dashboard is returned.
      if (method == CommandHelper.GetActionCommand(CommandHelper.Commands.Restart))
      {
        if (isNotClusteredEnvOrIsMain)
        {
          discoveryInstanceState.GenerateOutdatedVaultAppList(this.ApplicationContext, this.GetConfiguredApplicationGuids(configurationMaybeNull), false);
          if (discoveryInstanceState.OutdatedApplications.Count == 0 && discoveryInstanceState.SuccessfullyRetrievedInstalledVaultApps)
          {
            // StopScenario waits for the old processors to unregister, so StartScenario registers
            // fresh ones and resets the scenario state from zero.
            this.StopScenario(instanceModel, "Stopping current scenario.");
            appStarted = this.StartScenario(operationContext, instanceModel, "Starting new scenario.");

            if (appStarted)
            {
              // The first argument is true only when the execution mode is RunIndefinitely. The
              // Running state then waits for the tail.
              discoveryComponent.CreateIndexers(configurationMaybeNull.ExecutionMode == ExecutionModeType.RunIndefinitely, "");
              appStateToBeSet = true;
              appRunStateNew = RunStateEnum.Running;
            }
            else
            {
              // No indexer will run, so Running is set here. Any search-based or external
              // retrieval that Run started goes on without the indexer path.
              lock (instanceModel.LockObject)
              {
                instanceModel.State.RunState = RunStateEnum.Running;
              }
            }
          }
        }
        else
        {
          instanceModel.Logger?.Info($"Instructing crawler node to start.");
          this.QueueExecutionMethod(instanceModel.CustomExecutionMethodQueueId, instanceId, method);
          return this.RefreshDashboardAndCommandsImpl(operationContext, instanceId);
        }
      }

      // A Start with no recorded StartTime begins a new scenario. After a pause StartTime is still
      // set, so the same command takes the resume branch below instead. StopScenario clears
      // StartTime, which makes the next Start fresh.
      if (method == CommandHelper.GetActionCommand(CommandHelper.Commands.Start) && scenarioState.StartTime == DateTime.MinValue)
      {
        if (isNotClusteredEnvOrIsMain)
        {
          discoveryInstanceState.GenerateOutdatedVaultAppList(this.ApplicationContext, this.GetConfiguredApplicationGuids(configurationMaybeNull), false);
          if (discoveryInstanceState.OutdatedApplications.Count == 0 && discoveryInstanceState.SuccessfullyRetrievedInstalledVaultApps)
          {
            // A Start while the instance is already Running leaves the scenario as it is.
            if (discoveryInstanceState.RunState != RunStateEnum.Running)
            {
              appStarted = this.StartScenario(operationContext, instanceModel, "Starting new scenario.");

              if (appStarted)
              {
                discoveryComponent.CreateIndexers(configurationMaybeNull.ExecutionMode == ExecutionModeType.RunIndefinitely, "");
                appStateToBeSet = true;
                appRunStateNew = RunStateEnum.Running;
              }
              else
              {
                lock (instanceModel.LockObject)
                {
                  instanceModel.State.RunState = RunStateEnum.Running;
                }
              }
            }
            else
            {
              instanceModel.Logger?.Warn($"Instructing crawler node to start.");
            }
          }
        }
        else
        {
          instanceModel.Logger?.Info($"Instructing crawler node to start.");
          this.QueueExecutionMethod(instanceModel.CustomExecutionMethodQueueId, instanceId, method);
          return this.RefreshDashboardAndCommandsImpl(operationContext, instanceId);
        }
      }
      else if (method == CommandHelper.GetActionCommand(CommandHelper.Commands.Start)) // else: resume scenario.
      {
        // Resume path. StartTime is already set, so the state and counters from the earlier run
        // are kept rather than reset.
        if (isNotClusteredEnvOrIsMain)
        {
          discoveryInstanceState.GenerateOutdatedVaultAppList(this.ApplicationContext, this.GetConfiguredApplicationGuids(configurationMaybeNull), false);
          if (discoveryInstanceState.OutdatedApplications.Count == 0 && discoveryInstanceState.SuccessfullyRetrievedInstalledVaultApps)
          {
            if (discoveryInstanceState.RunState != RunStateEnum.Running)
            {
              instanceModel.Logger?.Info($"Resuming scenario.");
              lock (instanceModel.LockObject)
              {
                // A fresh token source replaces the one that PauseScenario cancelled. Without it,
                // workers that check IsCancellationRequested would stop straight away.
                instanceModel.State.PauseOrigin = RunStateEnum.Running;
                instanceModel.CancellationTokenSource = new CancellationTokenSource();
              }

              var isMonitorOverWait = instanceModel.ConfigCanBeNull.ExecutionMode == ExecutionModeType.RunIndefinitely;
              // Example: RunIndefinitely with managed retrieval unfinished gives 0. A finished
              // retrieval, or any other execution mode, gives -1.
              if (instanceModel.State.ScenarioState.ManagedRetrievalCompletionTime == DateTime.MinValue & isMonitorOverWait)
              {
                instanceModel.RegisterConcurrentProcessors(this.ApplicationContext, 0);
              }
              else
              {
                instanceModel.RegisterConcurrentProcessors(this.ApplicationContext, -1);
              }
              // Other nodes are told to register their processors for the instance as well.
              this.Application.BroadcastRegisterProcessors(instanceId);

              // True when vault objects are found through search operations, a retrieval that the
              // code below restarts directly rather than through indexers.
              var vaultScanMechanism = configuration.VaultIndexingConfiguration.VaultRetrievalMechanism == VaultObjectRetrievalMechanism.SearchOperations;

              // keep state coherancy between processes
              if (instanceModel.State.IndexerCount > 0)
              {
                // With indexers, the Running state waits for the tail, which sets it and refreshes
                // the indexers.
                appRunStateNew = RunStateEnum.Running;
                appIsRunning = true;
              }
              else
              {
                lock (instanceModel.LockObject)
                {
                  instanceModel.State.RunState = RunStateEnum.Running;
                }
              }

              // Search retrieval resumes only if it had not finished. startFromBeginning is passed
              // as false, so retrieval carries on from the stored CurrentSegment rather than the
              // first segment.
              if (vaultScanMechanism && scenarioState.ManagedRetrievalCompletionTime == DateTime.MinValue)
              {
                this.RunVaultManagedObjects(
                  instanceModel,
                  operationContext,
                  isEvaluation: false,
                  skipAddingAnalyzed: false,
                  checkDuplicates: false,
                  configurationMaybeNull.ProcessEmptyFiles,
                  instanceModel.State.IndexerCount > 0,
                  false,
                  MessageHelper.BuildDiscoveryCompletedMessage);
              }
            }
          }
        }
        else
        {
          instanceModel.Logger?.Info($"Instructing crawler node to resume.");
          this.QueueExecutionMethod(instanceModel.CustomExecutionMethodQueueId, instanceId, method);
          return this.RefreshDashboardAndCommandsImpl(operationContext, instanceId);
        }
      }

      if (method == CommandHelper.GetActionCommand(CommandHelper.Commands.StopEvaluation))
      {
        if (isNotClusteredEnvOrIsMain)
        {
          // Both stop commands set appIsEvaluating when indexers exist, so the tail resets each
          // indexer's server-side state before setting Stopped.
          this.StopEvaluation(instanceModel, "Stop evaluation.");

          if (instanceModel.State.IndexerCount > 0)
          {
            appIsEvaluating = true;
            appRunStateNew = RunStateEnum.Stopped;
          }
          else
          {
            lock (instanceModel.LockObject)
            {
              instanceModel.State.RunState = RunStateEnum.Stopped;
            }
          }
        }
        else
        {
          instanceModel.Logger?.Info($"Instructing crawler node to stop evaluation.");
          this.QueueExecutionMethod(instanceModel.CustomExecutionMethodQueueId, instanceId, method);
          return this.RefreshDashboardAndCommandsImpl(operationContext, instanceId);
        }
      }

      if (method == CommandHelper.GetActionCommand(CommandHelper.Commands.StopScenario))
      {
        if (isNotClusteredEnvOrIsMain)
        {
          // StopScenario unregisters processors and waits for it, then this branch picks the same
          // tail as StopEvaluation.
          this.StopScenario(instanceModel, "Stop scenario.");

          if (instanceModel.State.IndexerCount > 0)
          {
            appIsEvaluating = true;
            appRunStateNew = RunStateEnum.Stopped;
          }
          else
          {
            lock (instanceModel.LockObject)
            {
              instanceModel.State.RunState = RunStateEnum.Stopped;
            }
          }
        }
        else
        {
          instanceModel.Logger?.Info($"Instructing crawler node to stop.");
          this.QueueExecutionMethod(instanceModel.CustomExecutionMethodQueueId, instanceId, method);
          return this.RefreshDashboardAndCommandsImpl(operationContext, instanceId);
        }
      }

      if (method == CommandHelper.GetActionCommand(CommandHelper.Commands.ResetState))
      {
        // ResetState then falls through to the tail with no flags set, so it returns the dashboard
        // rendered before the reset.
        instanceModel.State.Reset();
      }

      if (method == CommandHelper.GetActionCommand(CommandHelper.Commands.AnalyzeObject))
      {
        // Without a data entry the call is ignored. The data holds a serialized
        // AnalyzeObjectDirective, as AnalyzeObjectsTask builds it.
        if (inputs == null
              || inputs.Keys.Count == 0
              || !inputs.ContainsKey("data"))
        {
          return string.Empty;
        }

        // Blocks the extension-method thread until the object's analysis ends, so whoever called
        // this command waits for the whole analysis.
        this.AnalyzeObjectAsync(operationContext, inputs).GetAwaiter().GetResult();
        return string.Empty;
      }

      if (method == CommandHelper.GetActionCommand(CommandHelper.Commands.ResumeVaultSearch))
      {
        // Vault retrieval resumes on a thread pool thread, and the command returns straight away.
        // Disposing vaultResumeTimer stops further VaultResumeCheck ticks once a resume request
        // has arrived.
        Task.Run(() => { this.ResumeVaultManagedCommand(operationContext, inputs); });
        this.vaultResumeTimer?.Dispose();
        return refreshedDashboard;
      }

      // Tail for the stop commands. Each indexer's state is reset on the server and the new
      // Stopped state is set.
      if (appIsEvaluating && discoveryComponent.Indexers.Count > 0)
      {
        if (isNotClusteredEnvOrIsMain)
        {
          foreach (var indexerId in discoveryComponent.Indexers.Select(x => x.Id).ToList())
          {
            this.ApplicationContext.ServerAccess.ObjectIndexes.ResetObjectIndexerState(indexerId);
          }
          instanceModel.State.RunState = appRunStateNew;
          return refreshedDashboard;
        }
      }

      // Tail for Pause and Resume with indexers: it sets the new state and refreshes the indexers.
      // Otherwise a Start, Restart or Evaluate that created indexers applies its state through
      // ResetAndRefreshIndexers, but only on the main node.
      if (appIsRunning && discoveryComponent.Indexers.Count > 0)
      {
        if (isNotClusteredEnvOrIsMain)
        {
          instanceModel.State.RunState = appRunStateNew;
          this.ApplicationContext.ServerAccess.ObjectIndexes.RefreshObjectIndexers();
          return refreshedDashboard;
        }
      }
      else if (appStateToBeSet && instanceModel.State.IsMainNode)
      {
        return this.ResetAndRefreshIndexers(instanceModel, discoveryComponent, appRunStateNew);
      }

      // Reached by commands that set no flag, or whose flags did not apply, such as ResetState or
      // a Start blocked by outdated apps.
      return refreshedDashboard;
    }

    /// <summary>
    /// Resets the evaluation and cancels the token inside one lock, so code holding the lock sees
    /// both changes together. Other nodes then get the cancel. Unlike PauseScenario and
    /// StopScenario, this method leaves processors registered.
    /// </summary>
    private void StopEvaluation(IInstanceModel instanceModel, string msg)
    {
      instanceModel.Logger?.Info($"{msg}");
      lock (instanceModel.LockObject)
      {
        instanceModel.ResetEvaluation();
        instanceModel.CancellationTokenSource?.Cancel();
      }
      this.Application.BroadcastCancelToken(instanceModel.InstanceId);
    }

    /// <summary>
    /// Runs on a thread pool thread for the ResumeVaultSearch command, and a missing data entry
    /// ends it quietly. The data holds an InstanceDirective whose InstanceId picks the instance to
    /// resume.
    /// </summary>
    private void ResumeVaultManagedCommand(IOperationContext operationContext, Dictionary<string, object> inputs)
    {
      if (inputs == null
        || inputs.Keys.Count == 0
        || !inputs.ContainsKey("data"))
      {
        return;
      }
      var payload = JsonConvert.DeserializeObject<InstanceDirective>(inputs["data"] as string);
      var instanceId = payload.InstanceId;

      this.ResumeVaultManaged(operationContext, instanceId);
    }

    /// <summary>
    /// Pauses by cancelling the token and unregistering processors with false, both locally and by
    /// broadcast. The unregister task is not awaited, so the method can return while it is still
    /// running. State and StartTime are kept, which makes the next Start a resume.
    /// </summary>
    private void PauseScenario(IInstanceModel instanceModel, string msg, bool pauseDueToError = false)
    {
      instanceModel.Logger?.Info($"{msg}");
      lock (instanceModel.LockObject)
      {
        instanceModel.CancellationTokenSource?.Cancel();
      }
      this.Application.BroadcastCancelToken(instanceModel.InstanceId);
      var _ = instanceModel.UnregisterProcessorsAsync(false);
      this.Application.BroadcastUnregisterProcessors(instanceModel.InstanceId);
    }

    /// <summary>
    /// Starts a fresh scenario. State is reset and StartTime is set under the lock, then
    /// RunDiscovery registers processors and begins retrieval. Returns true only when an indexer
    /// will run, which tells callers whether to create indexers.
    /// </summary>
    internal bool StartScenario(IOperationContext operationContext, DiscoveryInstanceModel instanceModel, string msg)
    {
      instanceModel.Logger?.Info($"{msg}");
      var discoveryScenarioState = instanceModel.State.ScenarioState as DiscoveryScenarioState;

      lock (instanceModel.LockObject)
      {
        instanceModel.ResetScenario();
        instanceModel.State.PauseOrigin = RunStateEnum.Stopped;
        discoveryScenarioState.StartTime = DateTime.UtcNow;
        // Fixes the issue with multiple scenarios running simultaneously on a shared folder - statistics numbers were being added together, so they didn't
        // represent the current state of processing.
        discoveryScenarioState.Reset();
      }

      return this.RunDiscovery(operationContext, instanceModel);
    }

    /// <summary>
    /// JobComplete and StartTime are cleared so that the next Start begins a fresh scenario.
    /// Processors are unregistered with true; the unregister is awaited after the cancel and the
    /// broadcasts, so a Restart registers its processors only once the old ones are gone.
    /// </summary>
    internal void StopScenario(IInstanceModel instanceModel, string msg)
    {
      instanceModel.Logger?.Info($"{msg}");
      lock (instanceModel.LockObject)
      {
        instanceModel.State.JobComplete = false;
        instanceModel.State.ScenarioState.StartTime = DateTime.MinValue;
        instanceModel.ResetInstanceState();
        instanceModel.State.RunState = RunStateEnum.Stopped;
      }
      var unregistering = instanceModel.UnregisterProcessorsAsync(true);
      instanceModel.CancellationTokenSource?.Cancel();
      this.Application.BroadcastCancelToken(instanceModel.InstanceId);
      this.Application.BroadcastUnregisterProcessors(instanceModel.InstanceId);
      // Wait blocks until the unregister finishes. A failure inside it surfaces here as an
      // AggregateException to the caller.
      unregistering.Wait();
    }

    #endregion CyviRel Discovery v1.x Lifecycle Methods

    #region Accessors

    /// <summary>
    /// Guid and Name come from the static constants, so every instance of this service reports the
    /// same identity.
    /// </summary>
    public override Guid Guid => ServiceGuid;
    public override string Name => ServiceName;

    /// <summary>
    /// Null when the manager is some other type, since the cast uses as.
    /// </summary>
    public DiscoveryInstanceModelManager DiscoveryInstanceModelManager
      => this.InstanceModelManager as DiscoveryInstanceModelManager;

    /// <summary>
    /// Hides the base Application with the concrete type, which gives the queue, broadcast and
    /// repository methods used throughout this class.
    /// </summary>
    protected new Application Application => (Application)this.VaultApplication;

    /// <summary>
    /// Exposes Object Indexers to the V2 Framework.
    /// </summary>
    public CyviRel.Extensibility.ObjectIndexer.ObjectIndexerCollection ObjectIndexers
    {
      get
      {
        // A new collection is built on each read. It holds the non-null indexers of instances that
        // are Running or DryRun, so paused and stopped instances add none.
        var collection = new CyviRel.Extensibility.ObjectIndexer.ObjectIndexerCollection();
        // The instance-model dictionary is locked while its keys are walked, so models are not
        // added or removed from other code that locks it mid-loop.
        lock (this.InstanceModelManager.InstanceModels)
        {
          foreach (var instanceId in this.InstanceModelManager.InstanceModels.Keys)
          {
            var runState = this.InstanceModelManager.GetInstanceModel(instanceId).State.RunState;

            if (runState == RunStateEnum.Running
              || runState == RunStateEnum.DryRun)
            {
              if (this.ComponentsByInstance != null
                && this.TryGetComponent<DiscoveryComponent>(instanceId, out var component))
              {
                foreach (var indexer in component.Indexers)
                {
                  if (indexer != null)
                  {
                    collection.Add(indexer);
                  }
                }
              }
            }
          }
        }

        return collection;
      }
    }

    #endregion

    #region V2 Framework Service Class Overrides

    public override void Connect(IOperationContext operationContext)
    {
      // Each instance model is connected to the application context. Disconnect does the reverse
      // for the same models.
      foreach (var instanceModel in this.InstanceModelManager.InstanceModels)
      {
        instanceModel.Value.Connect(this.ApplicationContext);
      }
    }

    public override void Disconnect(IOperationContext operationContext)
    {
      foreach (var instanceModel in this.InstanceModelManager.InstanceModels)
      {
        instanceModel.Value.Disconnect(this.ApplicationContext);
      }
    }

    public override void Initialize(string serverGuid, bool isMainNode)
    {
      // Sets InstanceModelManager for this node, and members that read the manager depend on this
      // having run first. isMainNode is handed to the manager.
      this.InstanceModelManager = DiscoveryInstanceModelManager.GetInstance(this.Application, serverGuid, isMainNode);
    }

    public override string SaveConfigurationExtensionMethodImpl(IOperationContext operationContext, string instanceId, Dictionary<string, object> inputs)
    {
      // Steps run in this order: refuse while running or evaluating, clean the inputs, check the
      // instance exists, parse and validate, save, swap the stored configuration id, reload and
      // validate again, then apply through OnConfigurationChange. Any exception is logged and
      // rethrown, so the editor sees the failure.
      try
      {
        // We need to run multiple different checks so that we don't allow saving invalid configurations.
        if (!this.TryGetComponent(instanceId, out DiscoveryComponent discoveryComponent))
        {
          throw new ApplicationException("Configuration error: Invalid instance id.");
        }
        var instanceState = (this.InstanceModelManager.GetInstanceModel(instanceId) as DiscoveryInstanceModel).InstanceState;
        var runState = instanceState.RunState;

        if (runState == RunStateEnum.DryRun || runState == RunStateEnum.Running)
        {
          // Cannot modify the configuration while it's being run.
          throw new Exception("Cannot change settings. Currently running scenario or evaluation.");
        }

        inputs = DiscoveryConfiguration.CleanupDiscoveryConfigIfNecessary(inputs);
        // Obtain the previously saved configuration id.
        if (!this.configurationIds.TryGetValue(instanceId, out var existingConfigurationId))
        {
          throw new ArgumentException($"Configuration instance '{instanceId}' does not exist.");
        }

        var newConfigurationJson = inputs["text"] as string;
        // The raw JSON from inputs["text"] is parsed into a configuration so it can be validated
        // before anything is stored.
        var ConfigurationNew = this.ConfigurationManager.LoadConfigurationFromData<DiscoveryConfiguration>(this, newConfigurationJson);
        var newDisplayName = ConfigurationNew.DisplayName;

        // Run the internal validations
        foreach (var finding in this.ValidateConfiguration(operationContext, instanceId, ConfigurationNew))
        {
          // A finding of either blocking type aborts the save with its description. Other finding
          // types do not stop it.
          if (finding.Type == SolviVio.Configuration.ValidationFindingType.ProhibitConfigurationToBeSaved || finding.Type == SolviVio.Configuration.ValidationFindingType.Error)
            throw new ApplicationException($"Configuration has errors: {finding.Description}");
        }

        this.SaveConfigurationExtensionMethodOverride(operationContext, instanceId, inputs);

        // Now update the configuration id first to ensure someone doesn't try to save twice
        if (!this.configurationIds.TryUpdate(instanceId, newDisplayName, existingConfigurationId))
        {
          // The update succeeds only while the stored value still equals existingConfigurationId,
          // and the value it stores is the new display name.
          throw new ArgumentException($"Update conflict with configuration instance '{instanceId}'.");
        }

        // Configuration:  LoadConfiguration, validate, try updating configuration.
        var configurationNew = this.ConfigurationManager.LoadConfiguration<DiscoveryConfiguration>(operationContext, this, instanceId);

        // Now double-check that validation passed, can throw errors
        this.ConfigurationManager.ValidateAndResolveConfiguration(this, newDisplayName, configurationNew);

        // This will call onConfigurationChange
        this.OnConfigurationChange(operationContext, instanceId, configurationNew);

        // Return with refreshed configuration
        var response = new SolviVio.Configuration.Domain.ConfigurationDomainCommandResponse()
        {
          Directives = new List<SolviVio.Configuration.Domain.IClientDirective>()
        };

        // The response tells the editor to refresh its status summary and the domain's display
        // name.
        var serviceStatusSummary = this.GetServiceSubDomainStatus(operationContext, instanceId);

        response.Directives.Add(new SolviVio.Configuration.Domain.ClientDirective.UpdateStatusSummary()
        {
          StatusSummary = serviceStatusSummary
        });

        response.Directives.Add(new SolviVio.Configuration.Domain.ClientDirective.UpdateDomain()
        {
          DisplayName = newDisplayName,
        });
        return this.ConfigurationManager.SerializeObject(this, response);
      }
      catch (Exception e)
      {
        this.LogException(instanceId, e, "Exception during saving the configuration.");
        throw;
      }
    }

    /// <summary>
    /// Applies a saved configuration. Scenario validation and the blocking findings run before
    /// states.Reset(), so a rejected configuration throws before states are reset or logging is
    /// reconfigured.
    /// </summary>
    protected override void OnConfigurationChange(IOperationContext operationContext, string instanceId, DiscoveryConfiguration configuration)
    {
      if (!TryGetComponent(instanceId, out DiscoveryComponent discoveryComponent))
      {
        throw new ApplicationException("Configuration error: Invalid instance id.");
      }
      var storedModel = this.InstanceModelManager.GetInstanceModel(instanceId) as DiscoveryInstanceModel;
      var states = storedModel.InstanceState;

      // This overload is given the new configuration. Scenario validation and logging set-up below
      // work with the model it returns.
      var configuredModel = this.InstanceModelManager.GetInstanceModel(instanceId, configuration) as DiscoveryInstanceModel;
      // Refreshes the outdated-app list against the apps the new scenario needs, as
      // GetConfiguredApplicationGuids computes them.
      states.GenerateOutdatedVaultAppList(this.ApplicationContext, this.GetConfiguredApplicationGuids(configuration), false);
      this.ValidateBusinessScenarioConfiguration(configuredModel, configuration);
      foreach (var finding in this.GetValidationFindings(operationContext, instanceId, configuration))
      {
        if (finding.Type == SolviVio.Configuration.ValidationFindingType.ProhibitConfigurationToBeSaved || finding.Type == SolviVio.Configuration.ValidationFindingType.Error)
          throw new ApplicationException($"Configuration error: {finding.Description}");
      }
      states.Reset();
      configuredModel.ConfigureInstanceLogging();
      base.OnConfigurationChange(operationContext, instanceId, configuration);
    }

    /// <summary>
    /// Returns the configuration schema with the repository connection choices filled in from the
    /// server's repository root folders.
    /// </summary>
    public override string GetSchemaExtensionMethodImpl(IOperationContext operationContext, string instance, Dictionary<string, object> inputs)
    {
      try
      {
        var gen = new SchemaGenerator();
        gen.ConfigurationRequestContext = new CyviRel.Extensibility.Framework.Applications.ConfigurableServiceConfigurationRequestContext(
          operationContext, this.ApplicationContext);

        var discoveryConfigurationSchema = gen.GenerateSchema(typeof(DiscoveryConfiguration));
        var schemaJObject = JObject.Parse(discoveryConfigurationSchema.ToJson());

        // Path to the repositoryConnectionId member of the external repository indexing editor,
        // keyed by the type's full name.
        var objectIndexerEditor = schemaJObject.SelectToken($@"editors['{typeof(ExternalRepositoryIndexingConfiguration).FullName}'].members.repositoryConnectionId");

        var options = new List<FriendlyDisplayInConfigEditor>();

        foreach (var rootFolder in this.Application.ApplicationContext.ServerAccess.RepositoryConnectors.GetRepositoryRootFolders())
        {

          // Each root folder becomes one option, with its display name as label and its connection
          // id as value. Example: two connected repositories give two options.
          var friendlyString = new FriendlyDisplayInConfigEditor()
          {
            label = rootFolder.RepositoryDisplayName,
            value = rootFolder.RepositoryConnectionId.Id
          };

          options.Add(friendlyString);
        }

        var subOptions = new Dictionary<string, List<FriendlyDisplayInConfigEditor>>()
        {
          {"selectOptions", options }
        };

        // FromObject serialises the struct's public fields by name, so the editor reads label and
        // value keys under selectOptions.
        var optionsJsonItem = JToken.FromObject(subOptions);
        objectIndexerEditor["options"] = optionsJsonItem;

        return schemaJObject.ToString();
      }
      catch (Exception e)
      {
        this.LogException(instance, e, $"Exception during retrieving the configuration.");
        throw;
      }
    }

    /// <summary>
    /// Creates the component for an instance. The model lookup with the configuration runs before
    /// the component is built.
    /// </summary>
    protected override ConfigurableIntelligenceComponent<DiscoveryConfiguration> CreateIntelligenceComponent(string instanceId, DiscoveryConfiguration configuration)
    {
      var instanceModel = this.InstanceModelManager.GetInstanceModel(instanceId, configuration) as DiscoveryInstanceModel;
      return new DiscoveryComponent(this.Application, instanceId, this.InstanceModelManager, configuration, this);
    }

    /// <summary>
    /// Adds or replaces the instance's component while holding componentsAccessSemaphore, and runs
    /// the base handler inside the same hold. A disposed service returns at once, and an
    /// ObjectDisposedException from the semaphore ends the call quietly.
    /// </summary>
    protected override void OnConfigurationCreate(IOperationContext operationContext, string instanceId, DiscoveryConfiguration configuration)
    {
      if (this.disposed) return;

      bool acquiredLock = false;
      try
      {
        // This method can be reached from within the framework's own configuration chain,
        // so the semaphore is acquired synchronously rather than with a timeout.
        this.componentsAccessSemaphore.Wait();
        acquiredLock = true;

        var component = new DiscoveryComponent(this.Application, instanceId, this.InstanceModelManager, configuration, this);
        this.AddOrReplace(component);

        base.OnConfigurationCreate(operationContext, instanceId, configuration);
      }
      catch (ObjectDisposedException)
      {
        // Bail quietly rather than letting the disposal error propagate.
        return;
      }
      finally
      {
        // Released only if it was acquired and the service is not disposed, since releasing a
        // disposed semaphore throws.
        if (acquiredLock && !this.disposed) this.componentsAccessSemaphore.Release();
      }
    }

    /// <summary>
    /// Removes the instance's component under the same semaphore as OnConfigurationCreate, so these
    /// two methods never change the components at the same time.
    /// </summary>
    protected override void OnConfigurationRemove(IOperationContext operationContext, string instanceId)
    {
      if (this.disposed) return;

      bool acquiredLock = false;
      try
      {
        // Synchronous semaphore acquisition for the same reason as OnConfigurationCreate above.
        this.componentsAccessSemaphore.Wait();
        acquiredLock = true;

        if (this.TryGetComponent(instanceId, out DiscoveryComponent component))
        {
          this.ComponentsByInstance.Remove(instanceId);
        }

        base.OnConfigurationRemove(operationContext, instanceId);
      }
      catch (ObjectDisposedException)
      {
        return;
      }
      finally
      {
        if (acquiredLock && !this.disposed) this.componentsAccessSemaphore.Release();
      }
    }

    #endregion V2 Framework Service Class Overrides

    #region Protected Methods

    /// <summary>
    /// Calculates the dashboard for a given instance ID.
    /// </summary>
    public override string GetDashboardContent(IOperationContext operationContext, string instanceId)
    {
      try
      {
        // lastSelectedInstance holds the previous call's instance. A change of instance makes the
        // code below reconfigure that instance's logging.
        var hasChangedInstance = !string.Equals(instanceId, this.lastSelectedInstance);

        this.lastSelectedInstance = instanceId;

        // No instance id means the summary view. Every available configuration is loaded and
        // passed to the summary dashboard.
        if (string.IsNullOrEmpty(instanceId))
        {
          var configIds = this.ConfigurationManager.GetAvailableConfigurations(operationContext, this);
          var configInstances = new List<Extensibility.Framework.Applications.ConfiguredInstanceData<DiscoveryConfiguration>>();
          foreach (var configId in configIds)
          {
            configInstances.Add(this.GetConfiguredInstanceData(operationContext, configId));
          }
          var sortedOptions = configInstances
              .OrderBy(item => item.Configuration.DisplayName);

          var summaryView = DiscoveryDashboardGenerator.CreateSummaryDashboard(this.Application, configInstances, ServiceGuid, this.InstanceModelManager, this.ApplicationContext);

          return summaryView.ToString();
        }

        // Ids without a discovery model fall back to the base dashboard.
        var instance = this.InstanceModelManager.GetInstanceModel(instanceId) as DiscoveryInstanceModel;
        if (instance == null)
        {
          return base.GetDashboardContent(operationContext, instanceId);
        }

        var config = this.GetConfiguredInstanceData(operationContext, instanceId);

        if (hasChangedInstance)
        {
          instance.ConfigureInstanceLogging();
        }

        // serverAttachments is the cluster server list that NodeStatusCheck refreshes.
        var dashboard = DiscoveryDashboardGenerator.CreateInstanceDashboard(this, instanceId, config, instance, BatchProcessorService<DiscoveryConfiguration>.serverAttachments, operationContext);

        return dashboard.ToString();
      }
      catch (Exception e)
      {
        this.LogException(instanceId, e, $"Exception during getting dashboard content.");
        throw;
      }
    }

    /// <summary>
    /// Cancels background tasks, saves the run states, refreshes the indexers and unloads the components.
    /// </summary>
    public override void UnloadComponents(IOperationContext operationContext)
    {
      // Background tasks are cancelled and run states saved before the components go, so that a
      // later Start can restore Running or DryRun instances.
      this.InstanceModelManager.CancelBackgroundTasks();
      this.InstanceModelManager.SaveRunStates();

      var totalIndexers = 0;
      // Indexers are counted across all discovery components, and the server-side refresh runs
      // only on the main node when at least one exists.
      foreach (var component in GetComponentsOfType<DiscoveryComponent>())
      {
        totalIndexers += component.Indexers.Count;
      }

      // Only do if the server is the main node and if it has indexers
      if (this.InstanceModelManager.IsMainNode && totalIndexers > 0)
      {
        this.ApplicationContext.ServerAccess.ObjectIndexes.RefreshObjectIndexers();
      }

      base.UnloadComponents(operationContext);
    }

    private void QueueExecutionMethod(string queueId, string instanceId, string method)
    {
      // Queues a command for another node. ExecuteCustomExtensionMethod uses it when this node
      // cannot act on the command itself.
      this.Application.QueueExecutionMethod(queueId, instanceId, method);
    }

    /// <summary>
    /// This method is called after the server has finished loading basic services.
    /// </summary>
    public override void Start(IOperationContext operationContext)
    {

      // Get all creations
      var configIds = this.ConfigurationManager.GetAvailableConfigurations(operationContext, this);

      // Set when any instance comes back in Running or DryRun, which makes the main node refresh
      // indexers once after the loop.
      var appIsRunning = false;

      // Loop, check status, load and init each item
      foreach (var configId in configIds)
      {
        var config = this.LoadAndValidateConfiguration(operationContext, configId, out var validationFindings);
        // A configuration that fails to load is skipped, and later configurations are still loaded.
        if (config == null) continue;

        // Each loaded configuration gets a fresh component, replacing any component with the same
        // id.
        var discoveryComponent = new DiscoveryComponent(this.Application, configId, this.InstanceModelManager, config, this);

        this.AddOrReplace(discoveryComponent);

        var instanceModel = this.InstanceModelManager.GetInstanceModel(configId) as DiscoveryInstanceModel;
        if (!instanceModel.AreSequentialProcessorsRegistered && config.Enabled)
        {
          // Sequential processors are registered on a thread pool thread, so a slow registration
          // does not hold up loading later configurations.
          Task.Run(() => instanceModel.RegisterSequentialProcessors());
        }

        // Bring back to actual state.
        if (instanceModel.State.RunState == RunStateEnum.Running
              || instanceModel.State.RunState == RunStateEnum.DryRun)
        {
          // Scenarios that do not use search retrieval register concurrent processors again here.
          // An evaluation that does not use search retrieval is only logged, and search-based runs
          // are resumed by VaultResumeCheck.
          var vaultScanMechanism = (config.TargetConfiguration as TargetConfiguration).VaultIndexingConfiguration.VaultRetrievalMechanism == VaultObjectRetrievalMechanism.SearchOperations;

          // If the vault object retrieval is implemented as app task, it is not started at this point,
          // no need to resume.
          var isEvaluation = instanceModel.State.RunState == RunStateEnum.DryRun;

          appIsRunning = true;
          if (!isEvaluation && !vaultScanMechanism)
          {
            var isMonitorOverWait = instanceModel.ConfigCanBeNull.ExecutionMode == ExecutionModeType.RunIndefinitely;

            // Example: RunIndefinitely with managed retrieval unfinished gives 0. An unfinished
            // retrieval in another mode, or any finished retrieval, gives -1.
            if (instanceModel.State.ScenarioState.ManagedRetrievalCompletionTime == DateTime.MinValue)
            {
              instanceModel.Logger?.Info($"Resuming scenario...");
              if (isMonitorOverWait)
              {
                instanceModel.RegisterConcurrentProcessors(this.ApplicationContext, 0);
              }
              else
              {
                instanceModel.RegisterConcurrentProcessors(this.ApplicationContext, -1);
              }
            }
            else
            {
              instanceModel.RegisterConcurrentProcessors(this.ApplicationContext, -1);
            }
            this.Application.BroadcastRegisterProcessors(configId);
          }
          else if (instanceModel.State.EvaluationState.ManagedRetrievalCompletionTime == DateTime.MinValue && !vaultScanMechanism)
          {
            instanceModel.Logger?.Info($"Resuming evaluation...");
          }
        }
      }

      if (appIsRunning && this.InstanceModelManager.IsMainNode)
      {
        this.ApplicationContext.ServerAccess.ObjectIndexes.RefreshObjectIndexers();
      }

      // The nodeStatusCheck variable serves no purpose but prevents a possible garbage collection of the timer.
      this.nodeStatusCheck = new Timer(_ => this.NodeStatusCheck(operationContext), null, 0, this.checkIntervalMs);
      // Both timers fire at once and then every checkIntervalMs. vaultResumeTimer is disposed by
      // VaultResumeCheck or by the ResumeVaultSearch command.
      this.vaultResumeTimer = new Timer(_ => this.VaultResumeCheck(), null, 0, this.checkIntervalMs);
    }

    /// <summary>
    /// Timer callback that restarts search-based retrieval for active instances on the main node by
    /// calling the ResumeVaultSearch extension method. resumeSemaphore makes overlapping ticks wait
    /// rather than run together. The timer is disposed when every recorded outcome is success or
    /// when nothing was recorded, and a failure keeps it firing for another try.
    /// </summary>
    private void VaultResumeCheck()
    {
      if (this.disposed) return;

      var results = new List<bool>();

      bool acquiredLock = false;
      try
      {
        this.resumeSemaphore.Wait();
        acquiredLock = true;

        foreach (var instanceModelEntry in this.InstanceModelManager.InstanceModels)
        {
          var instanceId = instanceModelEntry.Key;
          var instanceModel = instanceModelEntry.Value as DiscoveryInstanceModel;

          // Instances without a configuration record nothing, so they neither keep the timer alive
          // nor count as resumed.
          if (!(instanceModel.ConfigCanBeNull is DiscoveryConfiguration configuration))
          {
            continue;
          }

          // Non-main nodes count as done, since this method resumes retrieval only on the main
          // node.
          if (!instanceModel.State.IsMainNode)
          {
            results.Add(true);
            continue;
          }

          if (instanceModel.State.RunState != RunStateEnum.Running && instanceModel.State.RunState != RunStateEnum.DryRun)
          {
            continue;
          }

          // A new token source is set for any active instance on the main node, before the
          // retrieval type is checked.
          instanceModel.CancellationTokenSource = new CancellationTokenSource();
          var vaultScanMechanism = (configuration.TargetConfiguration as TargetConfiguration).VaultIndexingConfiguration.VaultRetrievalMechanism == VaultObjectRetrievalMechanism.SearchOperations;

          if (!vaultScanMechanism)
          {
            continue;
          }

          // Vault under AppTask mechanism: kick the retrieval job.
          var directive = new InstanceDirective() { InstanceId = instanceId };
          var inputs = new Dictionary<string, object>() { { "data", JsonConvert.SerializeObject(directive) } };
          // The resume goes through the vault rather than calling ResumeVaultManaged directly, and
          // the command handler also disposes this timer.
          this.ApplicationContext.PermanentVault.ExtensionMethodOperations.ExecuteVaultExtensionMethodEx(Application.AppGuid.ToString(), this.Guid.ToString(), instanceId, CommandHelper.GetActionCommand(CommandHelper.Commands.ResumeVaultSearch), JsonConvert.SerializeObject(inputs));
          results.Add(true);
        }
      }
      catch (Exception)
      {
        // One exception ends the loop, so instances after the failing one are not tried until the
        // next tick.
        results.Add(false);
      }
      finally
      {
        if (acquiredLock && !this.disposed) this.resumeSemaphore.Release();
      }

      // Example: entries true and false keep the timer, while all true, or no entries, dispose it.
      if (results.All(x => x) || results.Count == 0)
      {
        this.vaultResumeTimer.Dispose();
      }
    }

    /// <summary>
    /// Timer callback that runs under lockObject. Every bigInterval ticks, a background task
    /// recomputes the main-node role. On every tick it sends a status request and checks each
    /// component. Evaluations whose retrieval is done are finished, and so are scenarios whose
    /// retrieval is done and whose queue is empty. Jobs flagged ResumeJob on the main node are
    /// resumed.
    /// </summary>
    private void NodeStatusCheck(IOperationContext operationContext)
    {
      lock (this.lockObject)
      {
        // The following will run only every 2 minutes.
        var bigInterval = (uint)(2 * 60 * 1000 / this.checkIntervalMs);
        // elapsedSeconds grows by one per tick. Example: with a checkIntervalMs of 10 000,
        // bigInterval is 12, so the role update runs on ticks 0, 12, 24 and so on, about every two
        // minutes, starting on the first tick.
        if (elapsedSeconds % bigInterval == 0)
        {
          // Updating the main-node role and the server list is done asynchronously so that
          // the status check loop doesn't block other checks.
          Task.Run(() =>
          {
            try
            {
              // Recompute and publish the role.
              var wasMainNode = this.InstanceModelManager.IsMainNode;
              // The server's indexing responsibility decides whether this node is main. The
              // manager, the broadcast status and the role transitions all follow that value.
              var thisNodeHasResponsibility = this.ApplicationContext.ServerAccess.ObjectIndexes.HasIndexingResponsibility();
              this.InstanceModelManager.IsMainNode = thisNodeHasResponsibility;
              // Refresh the broadcast value so that peers see the current claim.
              if (this.Application.NodeStatus != null
                    && this.Application.NodeStatus.IsMainNode != thisNodeHasResponsibility)
              {
                this.Application.NodeStatus.IsMainNode = thisNodeHasResponsibility;
                // A status broadcast goes out only when the published flag differs from the new
                // role, so peers get one report per change.
                this.Application.SendStatusBroadcast("TaskType.StatusReport");
              }
              if (wasMainNode != thisNodeHasResponsibility)
              {
                // Housekeeping on role transition.
                this.HandleMainNodeRoleTransition(wasMainNode, thisNodeHasResponsibility);
              }
              this.LogClusterElectionDiagnostics(thisNodeHasResponsibility);
              // Refresh the cluster server list.
              DiscoveryService.serverAttachments = ((System.Collections.IEnumerable)this.ApplicationContext.PermanentVault.GetVaultServerAttachments())
                .Cast<VaultServerAttachment>()
                .Select(x => x.ServerID)
                .ToList();
            }
            catch (Exception e)
            {
              // Errors in the role update are logged to every instance, and the rest of the tick
              // runs on the timer's thread regardless.
              this.LogToAllInstances(logger => logger?.Warn(e, $"NodeStatusCheck main-node update failed."));
            }
          });
        }

        // Incremented after the modulo check. Resetting to zero at the maximum keeps the check
        // running on the same every-bigInterval pattern.
        elapsedSeconds++;
        if (elapsedSeconds == UInt64.MaxValue)
        {
          elapsedSeconds = 0;
        }

        // Every check interval, asks for the indexers status
        this.Application.SendStatusBroadcast("TaskType.StatusRequest");

        foreach (var component in GetComponentsOfType<DiscoveryComponent>())
        {
          var instanceModel = this.InstanceModelManager.GetInstanceModel(component.InstanceId) as DiscoveryInstanceModel;
          if (instanceModel == null)
          {
            continue;
          }
          if (!(instanceModel.ConfigCanBeNull is DiscoveryConfiguration configuration))
          {
            // This scenario happens when a server is recently restarted and the extension
            // hasn't had a chance to set the active instance model configuration.
            continue;
          }

          try
          {
            var instanceModelProperties = instanceModel.State;
            if (instanceModelProperties == null)
            {
              continue;
            }

            // The retrieval mechanism decides which node checks. Crawler runs are checked only on
            // the main node with indexers, and search runs only on the node running the retrieval.
            var configuredTargetConfiguration = configuration.TargetConfiguration as TargetConfiguration;

            var useManagedCrawler = configuredTargetConfiguration.VaultIndexingConfiguration.VaultRetrievalMechanism == VaultObjectRetrievalMechanism.RepositoryCrawler;
            var useAppTask = configuredTargetConfiguration.VaultIndexingConfiguration.VaultRetrievalMechanism == VaultObjectRetrievalMechanism.SearchOperations;

            if (useManagedCrawler)
            {
              // Only run on main node.
              if (!instanceModel.State.IsMainNode)
              {
                instanceModel.Logger?.Trace($"Skip status check: crawler mode, not on main node.");
                continue;
              }

              // Only run this if there are indexers present - otherwise the status check is meaningless.
              if (component.Indexers.Count == 0)
              {
                instanceModel.Logger?.Trace($"Skip status check: crawler mode, no active indexers.");
                continue;
              }
            }

            // RunningOnThisNode is set by Run and ResumeVaultManaged, so a search run is checked
            // on the node that started or resumed it.
            if (useAppTask && !instanceModel.State.RunningOnThisNode)
            {
              continue;
            }

            var isEvaluation = instanceModelProperties.RunState == RunStateEnum.DryRun;
            // Evaluations count as finite even in RunIndefinitely mode, so they reach the finish
            // check.
            var indexerRunsForever = !isEvaluation && configuration.ExecutionMode == ExecutionModeType.RunIndefinitely;

            // Only Running and DryRun instances go further.
            if (instanceModelProperties.RunState != RunStateEnum.DryRun
                  && instanceModelProperties.RunState != RunStateEnum.Running)
            {
              instanceModel.Logger?.Trace($"Skip status check: ignored run state.");
              continue;
            }

            if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
            {
              instanceModel.Logger?.Trace($"Skip status check: cancelling.");
              continue;
            }

            if (indexerRunsForever)
            {
              // Scenarios in RunIndefinitely mode are never finished by this check.
              instanceModel.Logger?.Trace($"Skip status check: in monitor mode.");
              continue;
            }

            // This stays 0 for evaluations. A failed query on a scenario skips the check for this
            // interval.
            var tasksRemaining = 0u;
            if (!isEvaluation)
            {
              try
              {
                // Remaining = tasks in the first two states of the concurrent queue.
                var userNotQueue = new IDsClass();
                userNotQueue.Add(-1, 0);
                userNotQueue.Add(-1, 1);
                var myDefinedStates = userNotQueue as IDs;

                tasksRemaining =
                  (uint)this.ApplicationContext.PermanentVault.ApplicationTaskOperations
                  .GetTaskIDsFromQueue(instanceModel.ConcurrentQueueId, myDefinedStates)
                  .Count;
                instanceModel.State.TasksRemaining = tasksRemaining;
              }
              catch (Exception x)
              {
                instanceModel.Logger?.Warn(x, $"Failed to get task states.");
                continue;
              }
            }
            // The evaluation or scenario state is chosen from the run state, so the completion
            // times below belong to the current run.
            var state = isEvaluation ? instanceModelProperties.EvaluationState : instanceModelProperties.ScenarioState;

            // Retrieval must be complete for the target type before a finish. ObjectType values
            // other than these three pass without a retrieval check.
            switch (configuration.TargetConfiguration.ObjectType)
            {
              case ObjectType.Managed:
                var managedRetrievalDone = state.TargetStates.ManagedRetrievalCompletionTime != DateTime.MinValue;
                if (managedRetrievalDone)
                {
                  instanceModel.Logger?.Trace($"Status check: retrieval complete.");
                }
                else
                {
                  instanceModel.Logger?.Trace($"Skip status check: retrieval in progress.");
                  continue;
                }
                break;
              case ObjectType.Unmanaged:
                var unmanagedRetrievalDone = state.TargetStates.UnmanagedRetrievalCompletionTime != DateTime.MinValue;
                if (unmanagedRetrievalDone)
                {
                  instanceModel.Logger?.Trace($"Status check: retrieval complete.");
                }
                else
                {
                  instanceModel.Logger?.Trace($"Skip status check: retrieval in progress.");
                  continue;
                }
                break;
              case ObjectType.Both:
                // For Both, the earlier of the two completion times is taken, so either one still
                // at MinValue keeps the check waiting. Example: managed done and unmanaged at
                // MinValue gives MinValue, and the instance is skipped.
                var flipAfterTime = new DateTime(Math.Min(state.TargetStates.ManagedRetrievalCompletionTime.Ticks, state.TargetStates.UnmanagedRetrievalCompletionTime.Ticks));
                if (flipAfterTime != DateTime.MinValue)
                {
                  instanceModel.Logger?.Trace($"Status check: retrieval complete.");
                }
                else
                {
                  instanceModel.Logger?.Trace($"Skip status check: retrieval in progress.");
                  continue;
                }
                break;
            }

            // An evaluation whose retrieval is done is finished.
            if (isEvaluation
                  && state.CompletionTime == DateTime.MinValue)
            {
              // An evaluation finishes as soon as retrieval is complete, because
              // DiscoveryObjectVersions queues nothing for evaluations and there is no queue to
              // drain.
              FinishScenario(instanceModel, component);
            }
            // A scenario is finished once no tasks remain in the queue.
            else if (state.CompletionTime == DateTime.MinValue
                  && !isEvaluation
                  && tasksRemaining == 0)
            {
              // Example: retrieval complete with tasksRemaining at 3 waits, and a later tick that
              // reads 0 finishes the scenario. The CompletionTime check keeps a finished run from
              // finishing twice.
              FinishScenario(instanceModel, component);
            }

            if (instanceModel.State.ResumeJob && instanceModelProperties.IsMainNode)
            {
              var extraLogInfo = $"IndexerStatusCheck ({component.ServerGuid}): "
                + $"indexerRunsForever: {indexerRunsForever}, "
                + $"isMainNode: {instanceModelProperties.IsMainNode}";
              instanceModel.Logger?.Trace($"{extraLogInfo}");
              instanceModel.Logger?.Trace($"Resuming crawling...");
              // ResumeDiscovery clears ResumeJob, so each request leads to one resume.
              ResumeDiscovery(instanceModel, operationContext);
            }
          }
          catch (ThreadAbortException) { }
          catch (Exception e) { instanceModel.Logger?.Error(e); }
        }
      }
    }

    /// <summary>
    /// React to a local-node main-node role transition. Demotion drops the indexers,
    /// promotion creates them again. In both cases the sequential processors are
    /// registered for the active instances.
    /// </summary>
    private void HandleMainNodeRoleTransition(bool wasMainNode, bool isMainNode)
    {
      // Each discovery component gets the transition, and then indexers are refreshed once with
      // errors ignored.
      foreach (var component in this.GetComponentsOfType<DiscoveryComponent>())
      {
        this.ApplyRoleTransitionToComponent(component, wasMainNode, isMainNode);
      }
      this.RefreshObjectIndexersSafely();
    }

    private void ApplyRoleTransitionToComponent(DiscoveryComponent component, bool wasMainNode, bool isMainNode)
    {
      var instanceModel = this.InstanceModelManager.GetInstanceModel(component.InstanceId) as DiscoveryInstanceModel;
      if (instanceModel == null)
      {
        return;
      }

      instanceModel.Logger?.Info($"Main-node role transition detected: was={wasMainNode}, now={isMainNode}. Reinitializing.");

      // Instances that are not Running or DryRun keep their indexers as they are.
      switch (instanceModel.State.RunState)
      {
        case RunStateEnum.Running:
        case RunStateEnum.DryRun:
          break;
        default:
          instanceModel.Logger?.Trace($"Instance not active (runState={instanceModel.State.RunState}); skipping.");
          return;
      }

      try
      {
        ReinitializeIndexersForRole(component, instanceModel, isMainNode);
        // Sequential processors are registered again after the indexer change, in either direction
        // of the move.
        instanceModel.RegisterSequentialProcessors();
      }
      catch (Exception e)
      {
        instanceModel.Logger?.Error(e, $"Failed to handle main-node role transition.");
      }
    }

    /// <summary>
    /// Promotion creates indexers only if none exist. Demotion disposes and clears them and zeroes
    /// IndexerCount, so the IndexerCount checks in ExecuteCustomExtensionMethod see none.
    /// </summary>
    private static void ReinitializeIndexersForRole(DiscoveryComponent component, DiscoveryInstanceModel instanceModel, bool isMainNode)
    {
      if (isMainNode)
      {
        if (component.Indexers.Count == 0)
        {
          instanceModel.Logger?.Info($"Promoted to main; creating indexers.");
          component.CreateIndexers(false, "");
        }
        return;
      }

      if (component.Indexers.Count > 0)
      {
        instanceModel.Logger?.Info($"Demoted from main; clearing indexers.");
        // Indexers that implement IDisposable are disposed before the list is cleared.
        component.Indexers.ForEach(x => (x as IDisposable)?.Dispose());
        component.Indexers.Clear();
        instanceModel.State.IndexerCount = 0;
      }
    }

    /// <summary>
    /// Refreshes the object indexers, ignoring any errors.
    /// </summary>
    private void RefreshObjectIndexersSafely()
    {
      try
      {
        this.ApplicationContext.ServerAccess.ObjectIndexes.RefreshObjectIndexers();
      }
      catch (Exception)
      {
        // Nothing to do here.
      }
    }

    /// <summary>
    /// Diagnostic logging to trace main-node election divergences.
    /// </summary>
    private void LogClusterElectionDiagnostics(bool thisNodeHasResponsibility)
    {
      try
      {
        // Counts the nodes that claim to be main: this node's broadcast flag plus each peer whose
        // status says main. Example: this node and one peer both main gives 2 and a warning, and
        // no claimant gives 0 and also a warning.
        var thisNodeBroadcastMain = (this.Application.NodeStatus?.IsMainNode).GetValueOrDefault();
        var mainNodeCount = thisNodeBroadcastMain ? 1 : 0;
        var peerMainFlags = new List<string>();
        var peerCount = 0;

        var peers = this.Application.OtherInstancesStatus;
        if (peers != null)
        {
          // The peer dictionary is locked while it is counted and walked, so the count and the
          // list come from the same pass.
          lock (peers)
          {
            peerCount = peers.Count;
            foreach (var kv in peers)
            {
              var value = kv.Value;
              var isMain = value?.NodeStatus?.IsMainNode == true;
              if (isMain)
              {
                mainNodeCount++;
              }
              // Falls back to the dictionary key when a peer has no status, and to MinValue when
              // its online time is unknown.
              var peerId = value?.NodeStatus?.ServerGuid ?? kv.Key;
              var since = value?.NodeStatus?.OnlineSince ?? DateTime.MinValue;
              peerMainFlags.Add($"{peerId}=main:{isMain},onlineSince:{since:o}");
            }
          }
        }

        var summary = $"[ClusterElection] hasIndexingResponsibility={thisNodeHasResponsibility}, "
          + $"thisNodeBroadcastMain={thisNodeBroadcastMain}, mainNodeCount={mainNodeCount}, "
          + $"peerCount={peerCount}, peers=[{string.Join("; ", peerMainFlags)}]";
        if (mainNodeCount == 1)
        {
          this.LogToAllInstances(logger => logger?.Info($"{summary}"));
        }
        else
        {
          this.LogToAllInstances(logger => logger?.Warn($"{summary} -- EXPECTED EXACTLY ONE MAIN NODE."));
        }
      }
      catch (Exception)
      {
        // Intentional: diagnostic path. Swallow errors so a throw from inspecting peers
        // never ripples into the main system.
      }
    }

    /// <summary>
    /// Runs the action on each discovery instance's logger. A null logger is passed through, so
    /// actions call it with ?.
    /// </summary>
    private void LogToAllInstances(Action<ILogger> logAction)
    {
      if (logAction == null)
      {
        return;
      }

      foreach (var component in this.GetComponentsOfType<DiscoveryComponent>())
      {
        var instance = this.InstanceModelManager.GetInstanceModel(component.InstanceId) as DiscoveryInstanceModel;
        if (instance != null)
        {
          logAction(instance.Logger);
        }
      }
    }

    // Resumes a scenario that was previously running.
    internal void ResumeDiscovery(DiscoveryInstanceModel instanceModel, IOperationContext operationContext)
    {
      // A model without a configuration is not resumed and is left unchanged.
      if (instanceModel.ConfigCanBeNull == null)
      {
        return;
      }

      instanceModel.Logger?.Info($"Scenario resumed.");

      lock (instanceModel.LockObject)
      {
        // Token source, pause origin, batch size of 20 and the cleared ResumeJob flag are set
        // together under the lock. Clearing the flag stops NodeStatusCheck from resuming the job
        // again.
        instanceModel.CancellationTokenSource = new CancellationTokenSource();
        instanceModel.State.PauseOrigin = RunStateEnum.Running;
        instanceModel.ConfigCanBeNull.BatchSize = 20;
        instanceModel.State.ResumeJob = false;
      }

      // Only the main node sets Running and refreshes indexers here. Other nodes keep the token
      // and flags but not the state change.
      if (instanceModel.State.IsMainNode)
      {
        instanceModel.State.RunState = RunStateEnum.Running;
        this.ApplicationContext.ServerAccess.ObjectIndexes.RefreshObjectIndexers();
      }
    }

    // This method finishes a scenario that completed processing in cross-node scenarios
    internal void FinishScenario(DiscoveryInstanceModel instanceModel, DiscoveryComponent component)
    {
      // Finishes a run that NodeStatusCheck found complete. An evaluation gets a completion time
      // and Stopped. A scenario also gets JobComplete, unregisters processors with true, and
      // cancels its token, with both broadcast. Indexers are refreshed if present, and an
      // analytics event records duration and counts. Any other run state leaves everything as it
      // is.
      var instanceState = instanceModel.InstanceState;
      var scenarioState = instanceState.ScenarioState as DiscoveryScenarioState;
      var appIsEvaluatingCompleted = instanceState.RunState == RunStateEnum.DryRun;
      var appIsRunningCompleted = instanceState.RunState == RunStateEnum.Running;

      instanceModel.Logger?.Trace($"FinishScenario started...");

      if (appIsEvaluatingCompleted)
      {
        lock (instanceModel.LockObject)
        {
          instanceState.EvaluationState.CompletionTime = DateTime.UtcNow;
        }
        lock (instanceModel.LockObject)
        {
          instanceState.RunState = RunStateEnum.Stopped;
        }
        if (component.Indexers.Count > 0)
        {
          this.ApplicationContext.ServerAccess.ObjectIndexes.RefreshObjectIndexers();
        }

        instanceModel.Logger?.Info($"{MessageHelper.BuildEvaluationCompletedMessage(instanceModel)}");
        this.AnalyticsService.CreateEvent(AnalyticsEvents.EvaluationComplete).WithMetric(AnalyticsMetrics.Duration,
              CyviRel.AIVaultAppFramework.Analytics.AnalyticsHelper.ToDurationMetric(instanceState.EvaluationState.StartTime, DateTime.Now))
              .WithMetric(AnalyticsMetrics.Count, instanceState.EvaluationState.Count)
              .Send();
      }
      else if (appIsRunningCompleted)
      {
        lock (instanceModel.LockObject)
        {
          instanceState.JobComplete = true;
          instanceState.ScenarioState.CompletionTime = DateTime.UtcNow;
        }
        // Not awaited, so the cancel and broadcasts below go ahead while unregistering continues.
        var _ = instanceModel.UnregisterProcessorsAsync(true);
        this.Application.BroadcastUnregisterProcessors(instanceModel.InstanceId);
        instanceModel.CancellationTokenSource.Cancel();
        this.Application.BroadcastCancelToken(instanceModel.InstanceId);
        lock (instanceModel.LockObject)
        {
          instanceState.RunState = RunStateEnum.Stopped;
        }
        if (component.Indexers.Count > 0)
        {
          this.ApplicationContext.ServerAccess.ObjectIndexes.RefreshObjectIndexers();
        }
        instanceModel.Logger?.Info($"{MessageHelper.BuildDiscoveryCompletedMessage(instanceModel)}");
        this.AnalyticsService.CreateEvent(AnalyticsEvents.ScenarioComplete)
              .WithProperty(AnalyticsProperties.ScenarioType, (instanceModel.ConfigCanBeNull as DiscoveryConfiguration).Scenario.ToString())
              .WithMetric(AnalyticsMetrics.Duration,
                CyviRel.AIVaultAppFramework.Analytics.AnalyticsHelper.ToDurationMetric(instanceState.ScenarioState.StartTime, DateTime.Now))
              .WithMetric(AnalyticsMetrics.Count, instanceState.ScenarioState.Count)
              .WithMetric(AnalyticsMetrics.ObjectsModified, scenarioState.ObjectsMetadataChangedInCurrentBatch)
              .WithMetric(AnalyticsMetrics.ErrorCount, instanceState.ScenarioState.Errors.Count)
              .WithMetric(AnalyticsMetrics.PropertiesAddedViaIML, scenarioState.IntelligenceServicesPropertiesAdded)
              .WithMetric(AnalyticsMetrics.ObjectsFiltered, instanceState.ScenarioState.FilteredObjectCount)
              .Send();
      }
    }

    /// <summary>
    /// Validates a new configuration.
    /// </summary>
    public override IEnumerable<SolviVio.Configuration.ValidationFinding> GetValidationFindings(
                        IOperationContext operationContext, string instanceId, DiscoveryConfiguration newConfiguration)
    {
      // Collects findings in order: unchanged display name, this class's custom validation, a
      // required name, target and custom configuration checks, then the base custom validation. A
      // null configuration gives no findings, and exceptions are logged and rethrown.
      try
      {
        var results = new List<SolviVio.Configuration.ValidationFinding>();

        if (newConfiguration == null)
        {
          return results;
        }

        // The comparison is case-insensitive. Example: stored Invoices and new invoices pass,
        // while stored Invoices and new Invoices2 add an error. An empty or placeholder stored
        // name allows any new name.
        var currentDisplayName = this.GetDisplayName(operationContext, instanceId, true).ToLowerInvariant();
        if (!string.IsNullOrEmpty(currentDisplayName)
              && !currentDisplayName.Equals("<New Configuration>".ToLowerInvariant())
              && !currentDisplayName.Equals(newConfiguration.DisplayName.ToLowerInvariant()))
        {
          results.Add(new SolviVio.Configuration.ValidationFinding(
            SolviVio.Configuration.ValidationFindingType.Error,
            "Declaration",
            "Display Name",
            "Configuration",
            "Display name cannot be changed.",
            null));
        }

        results.AddRange(this.RunCustomValidation(operationContext, instanceId, newConfiguration));


        // This placeholder comparison is case-sensitive, unlike the one above.
        if (string.IsNullOrEmpty(newConfiguration.DisplayName)
              || newConfiguration.DisplayName.Equals("<New Configuration>"))
        {
          results.Add(new SolviVio.Configuration.ValidationFinding(
                SolviVio.Configuration.ValidationFindingType.Error,
                "Declaration",
                "Instance Display Name",
                "Configuration",
                "Please specify value for display name.",
                null));
        }

        // Run the various validations

        var targetConfiguration = newConfiguration.TargetConfiguration;
        results.AddRange(targetConfiguration.RunCustomValidation(this.Application, operationContext));

        var customConfiguration = newConfiguration.CustomConfiguration;
        results.AddRange(customConfiguration.RunCustomValidation(this.Application, operationContext));


        results.AddRange(base.RunCustomValidation(operationContext, instanceId, newConfiguration));

        return results;
      }
      catch (Exception e)
      {
        this.LogException(instanceId, e, $"Exception during validation on the new configuration.");
        throw;
      }
    }

    /// <summary>
    /// Hands the scenario's own settings to that scenario generator's validation, which may throw.
    /// Scenarios not listed here are not checked by this method.
    /// </summary>
    protected void ValidateBusinessScenarioConfiguration(IInstanceModel instanceModel, DiscoveryConfiguration configuration)
    {
      if (configuration.Scenario == BatchScenarioType.ScenarioType.CategorizationByPhrases)
      {
        CategorizationByPhrasesExeConfigGenerator.ValidateConfiguration(configuration.ScenarioCategorizationByPhrasesConfiguration, this.VaultApplication.ApplicationContext, instanceModel.Logger);
      }
      else if (configuration.Scenario == BatchScenarioType.ScenarioType.PiiAnalysis)
      {
        PiiAnalysisExeConfigGenerator.ValidateConfiguration(configuration.ScenarioPiiAnalysisConfiguration, this.VaultApplication.ApplicationContext, instanceModel.Logger);
      }
      else if (configuration.Scenario == BatchScenarioType.ScenarioType.AutoClassification)
      {
        AutoClassificationExeConfigGenerator.ValidateConfiguration(configuration.ScenarioAutoClassificationConfiguration, this.VaultApplication.ApplicationContext, instanceModel.Logger);
      }
      else if (configuration.Scenario == BatchScenarioType.ScenarioType.ExtractMetadata)
      {
        ExtractMetadataExeConfigGenerator.ValidateConfiguration(configuration.ScenarioExtractMetadataConfiguration, this.VaultApplication.ApplicationContext, instanceModel.Logger);
      }
    }

    protected override void AddInstanceCommands(List<SolviVio.Configuration.Interfaces.Domain.IConfigurationDomainCommand> subDomainCommands, string instanceId)
    {
      // Adds one command for each configured command, using its key as the name and its value as
      // the confirm message.
      foreach (var command in CommandHelper.DiscoveryConfiguredCommands)
      {
        subDomainCommands.Add(AddNewCommand(command.Key, command.Value, instanceId));
      }
    }

    /// <summary>
    /// Builds a domain command whose ID and read method use the action command string that
    /// ExecuteCustomExtensionMethod compares against. An empty message leaves the command without a
    /// confirmation prompt.
    /// </summary>
    protected override SolviVio.Configuration.Interfaces.Domain.ConfigurationDomainCommand AddNewCommand(string command, string message, string instanceId)
    {
      var extendedMethodSource = new SolviVio.Configuration.Domain.ExtendedVaultExtensionMethodSource
      {
        Read = GetExtendedVaultExtensionMethodCall(instanceId, CommandHelper.GetActionCommand(command), null)
      };

      var domainCommand = new SolviVio.Configuration.Interfaces.Domain.ConfigurationDomainCommand
      {
        ID = CommandHelper.GetActionCommand(command),
        ExtensionMethod = new SolviVio.Configuration.Interfaces.Domain.MethodSourceDefinition(extendedMethodSource),
        DisplayName = command,
        Locations = new List<SolviVio.Configuration.Interfaces.Domain.ICommandLocation>(),
      };

      if (!string.IsNullOrEmpty(message))
      {
        domainCommand.ConfirmMessage = message;
      }

      return domainCommand;
    }

    /// <summary>
    /// Option shape for the configuration editor. The field names become the JSON keys label and
    /// value.
    /// </summary>
    private struct FriendlyDisplayInConfigEditor
    {
      public string label;
      public string value;
    }

    /// <summary>
    /// Analyses one object named by the AnalyzeObjectDirective in inputs["data"]. It parses the
    /// version string, makes sure a component exists and stops if the instance is cancelled. It
    /// then fetches the properties and runs FullAnalysisAsync on a thread pool thread. An unknown
    /// instance returns quietly, and a bad version string or a fetch failure is logged.
    /// </summary>
    private async Task AnalyzeObjectAsync(IOperationContext operationContext, Dictionary<string, object> inputs)
    {
      var directive = JsonConvert.DeserializeObject<AnalyzeObjectDirective>(inputs["data"] as string);
      var instanceId = directive.InstanceId;

      var instanceModel = this.InstanceModelManager.GetInstanceModel(instanceId) as DiscoveryInstanceModel;
      if (instanceModel == null)
      {
        return;
      }
      instanceModel.Logger?.Trace($"Received AnalyzeObjectAsync call.");

      var vault = this.ApplicationContext.PermanentVault;

      // Obtain the object version.
      ObjVer objVer;
      try
      {
        objVer = MFUtils.ParseObjVerString(directive.ObjVerString);
      }
      catch (Exception e)
      {
        instanceModel.Logger?.Error(e, $"Error parsing ObjVerString [{directive.ObjVerString}]");
        return;
      }

      if (!this.TryGetComponent(instanceId, out DiscoveryComponent discoveryComponent))
      {
        instanceModel.Logger?.Warn($"No component available, creating first.");
        // A missing component is created from the model's configuration and stored, so the
        // analysis can proceed.
        discoveryComponent = new DiscoveryComponent(this.Application, instanceId, this.InstanceModelManager, instanceModel.ConfigCanBeNull as DiscoveryConfiguration, this);
        this.AddOrReplace(discoveryComponent);
      }

      if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
      {
        instanceModel.Logger?.Warn($"Cancellation was requested, can't proceed with analysis");
        return;
      }

      // Prepare the analyzer.
      var mappings = MFIdentifierHelper.CachedPropertyDefs;
      var docTypeMappings = MFIdentifierHelper.CachedClassWorkflowIds;
      var analyzer = new Analyzer(
        instanceModel,
        this.Application,
        mappings);
      var actor = new DiscoveryActor(instanceModel, this.Application, mappings, docTypeMappings);
      var objRef = new ObjectReference(objVer.ObjID);

      // Analyze asynchronously.
      await Task.Run(async () =>
      {
        // The token given to Task.Run stops the task only if it is cancelled before the task
        // starts. Once running, cancellation is checked inside FullAnalysisAsync. The logging
        // context is keyed by the object reference.
        using (var loggingContext = instanceModel
          .Logger?
          .BeginLoggingContext($"{objRef}"))
        {
          loggingContext?.Info($"Pre-analysis, getting properties.");
          // Obtain the properties.
          try
          {
            var ovap = vault.ObjectOperations.GetObjectVersionAndProperties(objVer, false);
            loggingContext?.Trace($"Properties retrieved.");
            if (ovap == null)
            {
              loggingContext?.Error($"Couldn't get properties from server");
              return;
            }
            // Convert the props to a new ovap which doesn't talk to the server.
            var ovapRef = new Extensibility.Framework.Common.RemoteRef<ObjectVersionAndProperties>(ovap);
            // The RemoteRef is released in finally even if analysis throws. Analysis failures then
            // reach the outer catch and are logged with the properties message.
            try
            {
              await this.FullAnalysisAsync(
                  ovapRef.Target,
                  analyzer,
                  actor,
                  this.ApplicationContext,
                  instanceModel,
                  operationContext,
                  loggingContext);
            }
            finally
            {
              ovapRef.Release();
            }
          }
          catch (Exception e)
          {
            instanceModel.Logger?.Error(e, $"Failed to get properties.");
            return;
          }
        }
      }, instanceModel.CancellationTokenSource.Token);
    }

    /// <summary>
    /// Starts an evaluation.
    /// </summary>
    internal bool RunEvaluation(DiscoveryInstanceModel instanceModel, IOperationContext operationContext)
    {
      var configuration = instanceModel.ConfigCanBeNull as DiscoveryConfiguration;
      if (configuration == null)
      {
        return false;
      }

      // Availability is checked only if at least one external repository is enabled. Then every
      // indexed id of every listed repository must be available. Example: one unavailable id
      // returns false, and nothing has been reset.
      var hasEnabledRepos = configuration.TargetConfiguration.ExternalRepositories.Any(a => a.Enabled);
      if (hasEnabledRepos)
      {
        var repoIds = configuration.TargetConfiguration.ExternalRepositories
          .SelectMany(a => a.IndexedRepositoryIds).ToArray();
        foreach (var repoId in repoIds)
        {
          if (!IsRepoAvailable(instanceModel, repoId))
          {
            instanceModel.Logger?.Info($"One or more repositories are unavailable - try again later.");
            return false;
          }
        }
      }

      lock (instanceModel.LockObject)
      {
        // Reset, pause origin and start time are set together under the lock before Run starts
        // retrieval.
        instanceModel.ResetInstanceState();
        instanceModel.State.PauseOrigin = RunStateEnum.DryRun;
        instanceModel.State.EvaluationState.StartTime = DateTime.UtcNow;
      }

      instanceModel.Logger?.Info($"Content evaluation started.");

      // The result is Run's indexerWillRun, which tells ExecuteCustomExtensionMethod whether to
      // create indexers.
      return this.Run(instanceModel,
        operationContext,
        // "Last batch processed" messages
        MessageHelper.BuildEvaluationCompletedMessage,
        isEvaluation: true);
    }

    /// <summary>
    /// Registers concurrent processors, locally and by broadcast, and stamps StartTime before Run,
    /// so queued analysis has workers when retrieval begins. A missing configuration, an
    /// unavailable repository or a missing component returns false before any processors are
    /// registered.
    /// </summary>
    private bool RunDiscovery(IOperationContext operationContext, DiscoveryInstanceModel instanceModel)
    {
      var configuration = instanceModel.ConfigCanBeNull as DiscoveryConfiguration;
      if (configuration == null)
      {
        return false;
      }

      var hasEnabledRepos = configuration.TargetConfiguration.ExternalRepositories.Any(a => a.Enabled);

      if (hasEnabledRepos)
      {
        var repoIds = configuration.TargetConfiguration.ExternalRepositories
          .SelectMany(a => a.IndexedRepositoryIds).ToArray();
        foreach (var repoId in repoIds)
        {
          if (!IsRepoAvailable(instanceModel, repoId))
          {
            instanceModel.Logger?.Info($"One or more repositories are unavailable - try again later.");
            return false;
          }
        }
      }

      var instanceId = instanceModel.InstanceId;
      if (!this.TryGetComponent(instanceId, out DiscoveryComponent discoveryComponent))
      {
        return false;
      }

      if (instanceModel.ConfigCanBeNull.ExecutionMode == ExecutionModeType.RunIndefinitely)
      {
        instanceModel.RegisterConcurrentProcessors(this.ApplicationContext, 0);
      }
      else
      {
        instanceModel.RegisterConcurrentProcessors(this.ApplicationContext, -1);
      }
      this.Application.BroadcastRegisterProcessors(instanceId);

      lock (instanceModel.LockObject)
      {
        instanceModel.State.JobComplete = false;
        instanceModel.State.ScenarioState.StartTime = DateTime.UtcNow;
      }

      return this.Run(instanceModel,
        operationContext,
        // "Last batch processed" messages
        MessageHelper.BuildDiscoveryCompletedMessage,
        isEvaluation: false);
    }

    /// <summary>
    /// Starts an evaluation or a scenario.
    /// </summary>
    private bool Run(DiscoveryInstanceModel instanceModel, IOperationContext operationContext, Func<DiscoveryInstanceModel, string> logMessageFunction, bool isEvaluation, bool startFromBeginning = true, uint maxObjectInBatch = 20)
    {
      // Each run gets a new token source, so a cancellation of an earlier run does not reach this
      // one.
      instanceModel.CancellationTokenSource = new CancellationTokenSource();

      var configuration = instanceModel.ConfigCanBeNull as DiscoveryConfiguration;
      if (configuration == null)
      {
        return false;
      }

      var instanceState = instanceModel.InstanceState;
      var evaluationState = instanceState.EvaluationState as EvaluationState;
      var scenarioState = instanceState.ScenarioState as DiscoveryScenarioState;

      var targetConfiguration = configuration.TargetConfiguration as TargetConfiguration;

      var externalRepoConfigs = targetConfiguration.ExternalRepositoryIndexingConfigurations;
      var vaultRepoConfig = targetConfiguration.VaultIndexingConfiguration;
      // Target ids are Vault when vault indexing is enabled, plus the connection id of each
      // enabled external repository. Example: vault enabled and one enabled repository gives two
      // target states to track.
      var targetIds = new List<string>();
      if (vaultRepoConfig.Enabled)
      {
        targetIds.Add("Vault");
      }

      foreach (var indexedRepo in externalRepoConfigs)
      {
        if (indexedRepo.Enabled)
        {
          targetIds.Add(indexedRepo.RepositoryConnectionId);
        }
      }

      if (isEvaluation)
      {
        evaluationState.PopulateTargetStates(targetIds);
      }
      else
      {
        scenarioState.PopulateTargetStates(targetIds);
      }

      this.AnalyticsService.CreateEvent(AnalyticsEvents.ScenarioStart)
            .WithProperty(AnalyticsProperties.ScenarioType, configuration.Scenario.ToString())
            .Send();

      var useTask = targetConfiguration.VaultIndexingConfiguration.VaultRetrievalMechanism ==
                      VaultObjectRetrievalMechanism.SearchOperations;

      var useManaged = targetConfiguration.VaultIndexingConfiguration.VaultRetrievalMechanism ==
                       VaultObjectRetrievalMechanism.RepositoryCrawler;

      var vaultScanEnabled = targetConfiguration.VaultIndexingConfiguration.VaultScanEnabled;

      // Example: the crawler mechanism with vault scan on and ObjectType Managed gives true.
      // ObjectType Unmanaged, or the search mechanism, gives false.
      var runVaultManagedCrawler = vaultScanEnabled && targetConfiguration.ObjectType != ObjectType.Unmanaged && useManaged;

      var skipAddingAnalyzed = false;
      var checkDuplicates = false;

      var processEmptyFiles = configuration.ProcessEmptyFiles;

      // ObjectType Both turns on both external flags, Managed only the managed one, and Unmanaged
      // only the unmanaged one. A repository with scanning off adds nothing.
      var runExternalRepositoryManagedObjects = externalRepoConfigs
                                                  .Any(extRepIndexingConf =>
                                                      extRepIndexingConf?.ScanEnabled == true && targetConfiguration.ObjectType != ObjectType.Unmanaged);
      var runExternalRepositoryUnmanagedObjects = externalRepoConfigs
                                                  .Any(extRepIndexingConf =>
                                                      extRepIndexingConf?.ScanEnabled == true && targetConfiguration.ObjectType != ObjectType.Managed);


      // Marks this node as running the retrieval. NodeStatusCheck and queue registration read this
      // flag.
      instanceModel.State.RunningOnThisNode = true;
      // An indexer runs for crawler-based vault retrieval or for unmanaged external objects.
      // Example: the search mechanism with only managed external scanning gives false, so the run
      // state is set here rather than through the caller's indexer path.
      var indexerWillRun = (runVaultManagedCrawler && !useTask) || runExternalRepositoryUnmanagedObjects;

      if (runExternalRepositoryManagedObjects)
      {
        // Without an indexer, the run state is set here. With one, it is left to the caller, which
        // applies it after creating indexers.
        if (!indexerWillRun & isEvaluation)
        {
          lock (instanceModel.LockObject)
          {
            instanceState.RunState = RunStateEnum.DryRun;
          }
        }
        else if (!indexerWillRun)
        {
          lock (instanceModel.LockObject)
          {
            instanceState.RunState = RunStateEnum.Running;
          }
        }

        // External managed objects are fetched in the background, and their version batches go to
        // DiscoveryObjectVersions.
        Task.Run(() =>
        {
          ManagedObjectUtilities.GetExtRepoManagedObjectVersions(this.ApplicationContext, operationContext, instanceModel, isEvaluation,
                            skipAddingAnalyzed, checkDuplicates, processEmptyFiles, ManagedObjectUtilities.ProcessObjectVersions,
                            this.DiscoveryObjectVersions, null);

          instanceModel.Logger?.Info($"Managed external repo objects retrieved.");

          if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
          {
            instanceModel.Logger?.Trace($"Managed operations were canceled.");
            return;
          }

          // An evaluation without an indexer gets ManagedCompletionTime once retrieval has
          // recorded its completion time.
          if (isEvaluation && !indexerWillRun && evaluationState.ManagedRetrievalCompletionTime > DateTime.MinValue)
          {
            lock (instanceModel.LockObject)
            {
              evaluationState.ManagedCompletionTime = DateTime.UtcNow;
            }
          }
        });
      }

      if (useTask)
      {
        if (!indexerWillRun & isEvaluation)
        {
          lock (instanceModel.LockObject)
          {
            instanceState.RunState = RunStateEnum.DryRun;
          }
        }
        else if (!indexerWillRun)
        {
          lock (instanceModel.LockObject)
          {
            instanceState.RunState = RunStateEnum.Running;
          }
        }

        this.RunVaultManagedObjects(instanceModel,
                          operationContext,
                          isEvaluation,
                          skipAddingAnalyzed,
                          checkDuplicates,
                          processEmptyFiles,
                          indexerWillRun,
                          startFromBeginning,
                          logMessageFunction);
      }

      return indexerWillRun;
    }

    /// <summary>
    /// Starts search-based vault retrieval in the background and returns at once, passing retrieved
    /// versions to DiscoveryObjectVersions. Afterwards, an evaluation without an indexer records
    /// ManagedCompletionTime. A scenario without an indexer unregisters its concurrent processors
    /// and registers them again with -1 when the unregister returns true.
    /// </summary>
    public void RunVaultManagedObjects(
                        DiscoveryInstanceModel instanceModel,
                        IOperationContext operationContext,
                        bool isEvaluation,
                        bool skipAddingAnalyzed,
                        bool checkDuplicates,
                        bool processEmptyFiles,
                        bool indexerWillRun,
                        bool startFromBeginning,
                        Func<DiscoveryInstanceModel, string> logMessageFunction)
    {
      var configurationMaybeNull = instanceModel.ConfigCanBeNull;
      if (!(configurationMaybeNull is DiscoveryConfiguration config))
      {
        return;
      }

      var instanceState = instanceModel.InstanceState;
      var evaluationState = instanceState.EvaluationState as EvaluationState;

      // Retrieval will be started only in case there is no pending task from a previous run.
      // Therefore no need to wait till the task is finished.
      var _ = Task.Run(async () =>
      {
        if (startFromBeginning)
        {
          // Zeroing CurrentSegment restarts retrieval at the first segment, while resumes keep the
          // stored segment.
          instanceModel.State.CurrentSegment = 0;
        }

        // The retrieval mechanism and the managed objects in vault are checked inside the method call below.
        ManagedObjectUtilities.GetVaultManagedObjectsObjectVersions(
          this.ApplicationContext,
          operationContext,
          instanceModel,
          isEvaluation,
          skipAddingAnalyzed,
          checkDuplicates,
          processEmptyFiles,
          config.Scenario != BatchScenarioType.ScenarioType.AutoClassification,
          ManagedObjectUtilities.ProcessObjectVersions,
          this.DiscoveryObjectVersions,
          false);

        if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
        {
          instanceModel.Logger?.Debug($"Managed operations were canceled.");
          return;
        }

        instanceModel.Logger?.Info($"All managed vault objects retrieved.");

        if (isEvaluation && !indexerWillRun && evaluationState.ManagedRetrievalCompletionTime > DateTime.MinValue)
        {
          lock (instanceModel.LockObject)
          {
            evaluationState.ManagedCompletionTime = DateTime.UtcNow;
          }
        }

        if (!isEvaluation && !indexerWillRun)
        {
          if (!TryGetComponent(instanceModel.InstanceId, out DiscoveryComponent component))
          {
            return;
          }

          // Runs only when the instance still has a component. The unregister uses false, and its
          // result decides whether processors are registered again.
          var shouldReregister = await instanceModel.UnregisterProcessorsAsync(false);
          if (shouldReregister)
          {
            instanceModel.RegisterConcurrentProcessors(this.ApplicationContext, -1);
          }
        }
      });
    }

    /// <summary>
    /// Resumes Vault Retrieval process if it has been stopped before.
    /// </summary>
    /// <param name="operationContext">Operation context for method and event logging.</param>
    /// <param name="instanceId">Instance of the extension in which the resume needs to take place.</param>
    private void ResumeVaultManaged(IOperationContext operationContext, string instanceId)
    {
      var instanceModel = this.InstanceModelManager.GetInstanceModel(instanceId) as DiscoveryInstanceModel;

      if (!this.TryGetComponent(instanceModel.InstanceId, out DiscoveryComponent discoveryComponent))
      {
        return;
      }
      if (!(instanceModel.ConfigCanBeNull is DiscoveryConfiguration configuration))
      {
        return;
      }

      // target scenario
      var runStateWasEvaluation = instanceModel.State.RunState == RunStateEnum.DryRun;

      var instanceState = instanceModel.InstanceState;

      var targetConfiguration = configuration.TargetConfiguration as TargetConfiguration;

      var useTask = targetConfiguration.VaultIndexingConfiguration.VaultRetrievalMechanism == VaultObjectRetrievalMechanism.SearchOperations;
      var useManaged = targetConfiguration.VaultIndexingConfiguration.VaultRetrievalMechanism == VaultObjectRetrievalMechanism.RepositoryCrawler;


      var vaultScanEnabled = targetConfiguration.VaultIndexingConfiguration.VaultScanEnabled;

      var runVaultManagedCrawler = vaultScanEnabled && targetConfiguration.ObjectType != ObjectType.Unmanaged && useManaged;

      var processEmptyFiles = configuration.ProcessEmptyFiles;

      var skipAddingAnalyzed = false;
      var checkDuplicates = false;

      var runExternalRepositoryUnmanagedObjects = targetConfiguration.ExternalRepositoryIndexingConfigurations
                                          .Any(extRepIndexingConf =>
                                              extRepIndexingConf?.ScanEnabled == true && targetConfiguration.ObjectType != ObjectType.Managed);

      instanceModel.State.RunningOnThisNode = true;

      // Evaluations do not register concurrent processors here, just as DiscoveryObjectVersions
      // queues nothing for evaluations.
      if (!runStateWasEvaluation)
      {
        var isMonitorOverWait = instanceModel.ConfigCanBeNull.ExecutionMode == ExecutionModeType.RunIndefinitely;

        if (instanceModel.State.ScenarioState.ManagedRetrievalCompletionTime == DateTime.MinValue
            && isMonitorOverWait)
        {
          instanceModel.RegisterConcurrentProcessors(this.ApplicationContext, 0);
        }
        else
        {
          instanceModel.RegisterConcurrentProcessors(this.ApplicationContext, -1);
        }
        this.Application.BroadcastRegisterProcessors(instanceId);
      }

      var indexerWillRun = (runVaultManagedCrawler && !useTask) || runExternalRepositoryUnmanagedObjects;
      // Retrieval restarts only if the matching run's ManagedRetrievalCompletionTime is unset. It
      // carries on from CurrentSegment because startFromBeginning is false, and the two calls
      // differ only in the message function.
      if ((runStateWasEvaluation && instanceState.EvaluationState.ManagedRetrievalCompletionTime == DateTime.MinValue)
        || (!runStateWasEvaluation && instanceState.ScenarioState.ManagedRetrievalCompletionTime == DateTime.MinValue))
      {
        if (runStateWasEvaluation)
        {
          this.RunVaultManagedObjects(instanceModel,
                            operationContext,
                            runStateWasEvaluation,
                            skipAddingAnalyzed,
                            checkDuplicates,
                            processEmptyFiles,
                            indexerWillRun,
                            startFromBeginning: false,
                            MessageHelper.BuildEvaluationCompletedMessage);
        }
        else
        {
          this.RunVaultManagedObjects(instanceModel,
                            operationContext,
                            runStateWasEvaluation,
                            skipAddingAnalyzed,
                            checkDuplicates,
                            processEmptyFiles,
                            indexerWillRun,
                            startFromBeginning: false,
                            MessageHelper.BuildDiscoveryCompletedMessage);
        }
      }
    }

    /// <summary>
    /// Groups versions into AnalyzeObjectsDirective batches of AnalyzeBatchSize and queues each
    /// batch on the concurrent queue, while evaluations queue nothing. Example: 25 versions with a
    /// batch size of 10 queue batches of 10, 10 and 5, and add 25 to TotalQueuedOperations.
    /// </summary>
    public void DiscoveryObjectVersions(List<ObjVer> objVers,
                        IOperationContext operationContext,
                        IInstanceModel instanceModel,
                        CyviRel.Extensibility.Applications.IApplicationContext applicationContext,
                        bool isEvaluation)
    {
      var directive = new AnalyzeObjectsDirective() { InstanceId = instanceModel.InstanceId };
      var totalQueuedOps = 0;

      foreach (var objVer in objVers)
      {
        var objRef = new ObjectReference(objVer.ObjID);
        directive.ObjectsToAnalyze.Add(MFUtils.ObjVerString(objVer));
        instanceModel.Logger?.Trace($"Processing {objRef}");

        if (directive.ObjectsToAnalyze.Count == instanceModel.ConfigCanBeNull.AnalyzeBatchSize
          && !isEvaluation)
        {
          // Unregistered processors or a cancelled token end the call without queuing the rest.
          // The method then returns before TotalQueuedOperations is updated.
          if (!instanceModel.AreConcurrentProcessorsRegistered) return;
          if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested) return;

          var queued = directive.ObjectsToAnalyze.Count;
          this.Application.QueueAnalyzeObjects(instanceModel.ConcurrentQueueId, directive);
          instanceModel.Logger?.Debug($"Queuing analysis of {queued} objects.");
          totalQueuedOps += queued;

          directive.ObjectsToAnalyze.Clear();
        }
      }
      if (directive.ObjectsToAnalyze.Count > 0 && !isEvaluation)
      {
        var queued = directive.ObjectsToAnalyze.Count;

        if (!instanceModel.AreConcurrentProcessorsRegistered) return;
        if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested) return;

        this.Application.QueueAnalyzeObjects(instanceModel.ConcurrentQueueId, directive);
        instanceModel.Logger?.Debug($"Queuing analysis of {queued} objects.");
        totalQueuedOps += queued;
      }
      lock (instanceModel.LockObject)
      {
        // Updated under the lock, because the external and vault retrieval tasks started by Run
        // can both call this method at the same time.
        instanceModel.State.TotalQueuedOperations += totalQueuedOps;
      }
    }

    /// <summary>
    /// This is the long analysis process, comprising getting the file paths, acquiring files
    /// (if necessary), obtaining suggestions, and modifying the object.
    /// </summary>
    private async Task<bool> FullAnalysisAsync(
                        ObjectVersionAndProperties ovap,
                        Analyzer analyzer,
                        DiscoveryActor actor,
                        CyviRel.Extensibility.Applications.IApplicationContext applicationContext,
                        IInstanceModel instanceModel,
                        IOperationContext operationContext,
                        SolviVio.Configuration.Logging.ILoggingContext parentLoggingContext)
    {
      if (!TryGetComponent(instanceModel.InstanceId, out DiscoveryComponent component))
        return false;
      if (!(instanceModel.ConfigCanBeNull is DiscoveryConfiguration config))
        return false;

      var someObjectFileWasAnalyzed = false;

      // Set for the metadata-extraction and auto-classification scenarios, and passed to each file
      // analysis.
      var instanceMightBeOutsideDefaultVaultCulture = false;
      if (config.Scenario == BatchScenarioType.ScenarioType.ExtractMetadata
        || config.Scenario == BatchScenarioType.ScenarioType.AutoClassification)
      {
        instanceMightBeOutsideDefaultVaultCulture = true;
      }

      // Process the suggestions.
      var mdrCombined = new MetadataResult();

      var tasks = new List<Task<(MetadataResult, bool, List<string>, bool)>>();
      var initTasks = 0;

      // Acquire the files and queue the suggestion tasks.
      if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
      {
        return false;
      }

      // Each file's analysis starts as the file is reached, so files are analysed concurrently and
      // awaited together below.
      foreach (ObjectFile file in ovap.VersionData.Files)
      {
        initTasks++;
        var vofa = new VaultObjectFileAccessor(
          applicationContext,
          ovap,
          file,
          true,
          null);

        if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
        {
          return false;
        }
        tasks.Add(analyzer.AnalyzeAsync(
          vofa,
          operationContext,
          instanceModel,
          ovap,
          instanceMightBeOutsideDefaultVaultCulture,
          config.ProcessEmptyFiles,
          parentLoggingContext));
      }

      if (tasks.Count > 0)
      {
        if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
        {
          return false;
        }

        parentLoggingContext?.Info($"Analyzing {tasks.Count} files.");

        // Suggestions from successfully processed files are merged, and failed files add nothing.
        // Example: three files with one failure merge the other two files' suggestions and return
        // true.
        foreach (var (md, outOfCulture, error, fileSuccessfullyProcessed) in await Task.WhenAll(tasks))
        {
          var mdr = md;
          if (fileSuccessfullyProcessed)
          {
            someObjectFileWasAnalyzed = true;
            if (mdr != null)
            {
              foreach (var suggestion in mdr.Suggestions)
              {
                mdrCombined.Suggestions.Add(suggestion);
              }
            }
          }
        }
        if (mdrCombined.Suggestions.Any())
        {
          if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
          {
            return false;
          }

          // The actor applies the merged suggestions in one step. A returned version is counted as
          // modified in the scenario state.
          var changedOvap = actor.Act(applicationContext.PermanentVault, instanceModel, mdrCombined, ovap, parentLoggingContext);
          if (changedOvap != null)
          {
            var scenarioState = instanceModel.State.ScenarioState as DiscoveryScenarioState;
            lock (instanceModel.LockObject)
            {
              scenarioState.AddModifiedObject(changedOvap.ObjVer.ObjID);
            }
          }
        }
      }
      else
      {
        parentLoggingContext?.Info($"No files to analyze, skipping.");
        someObjectFileWasAnalyzed = false;
      }
      return someObjectFileWasAnalyzed;
    }

    /// <summary>
    /// Finds the Vault applications necessary for the requested scenario.
    /// </summary>
    public List<Guid> GetConfiguredApplicationGuids(DiscoveryConfiguration configuration)
    {
      // A set, so an app named more than once appears once. A null configuration or an unlisted
      // scenario gives an empty list. Example: metadata extraction by property with two selections
      // naming the same app gives one GUID.
      var vaultAppGuids = new HashSet<Guid>();
      if (configuration == null)
      {
        return vaultAppGuids.ToList();
      }

      switch (configuration.Scenario)
      {
        case BatchScenarioType.ScenarioType.PiiAnalysis:
          vaultAppGuids.Add(WellKnownVaultApps.TextAnalytics.Guid);
          break;
        case BatchScenarioType.ScenarioType.CategorizationByPhrases:
          vaultAppGuids.Add(WellKnownVaultApps.Matcher.Guid);
          break;
        case BatchScenarioType.ScenarioType.AutoClassification:
          vaultAppGuids.Add(WellKnownVaultApps.SmartClassifier.Guid);
          break;
        case BatchScenarioType.ScenarioType.ExtractMetadata:
          var strategy = configuration.ScenarioExtractMetadataConfiguration.VaultAppOrProperty;
          switch (strategy)
          {
            case ExtractMetadataScenario.Property:
              foreach (var propertySelection in configuration.ScenarioExtractMetadataConfiguration.PropertySelectionScenario)
              {
                foreach (var vaultAppSelection in propertySelection.VaultApps)
                {
                  vaultAppGuids.Add(WellKnownVaultApps.GetGuidByVaultAppIdentifier(vaultAppSelection.VaultAppName));
                }
              }
              break;
            case ExtractMetadataScenario.VaultApplication:
              foreach (var vaultAppSelection in configuration.ScenarioExtractMetadataConfiguration.VaultAppScenario)
              {
                vaultAppGuids.Add(WellKnownVaultApps.GetGuidByVaultAppIdentifier(vaultAppSelection.VaultAppName));
              }
              break;
          }
          break;
      }

      return vaultAppGuids.ToList();
    }

    /// <summary>
    /// A null or empty id, or a repository that is not in working order, counts as unavailable, and
    /// each case writes a log entry.
    /// </summary>
    private bool IsRepoAvailable(IInstanceModel instanceModel, string repoId)
    {
      if (string.IsNullOrEmpty(repoId))
      {
        instanceModel.Logger?.Info($"Repository is not ready - try again later.");
        return false;
      }
      if (!this.Application.IsRepositoryInWorkingOrder(repoId))
      {
        instanceModel.Logger?.Info($"Repository is currently unavailable - try again later.");
        return false;
      }
      return true;
    }

    /// <summary>
    /// Sets the run state, resets and refreshes the indexers and refreshes the dashboard.
    /// </summary>
    private string ResetAndRefreshIndexers(IInstanceModel instanceModel, DiscoveryComponent component, RunStateEnum runStateToSet)
    {
      // A null component only refreshes the dashboard and leaves the run state unchanged.
      // Otherwise the state is set first, then the indexers with these ids are reset and
      // refreshed.
      if (component != null)
      {
        lock (instanceModel.LockObject)
        {
          instanceModel.State.RunState = runStateToSet;
        }
        var indexerIds = component.Indexers.Select(x => x.Id).ToList();
        if (indexerIds.Count == 0)
        {
          instanceModel.Logger?.Debug($"No indexers to reset.");
          return this.RefreshDashboard(instanceModel.InstanceId);
        }
        this.ApplicationContext.ServerAccess.ObjectIndexes.ResetAndRefreshObjectIndexers(indexerIds);
      }
      return this.RefreshDashboard(instanceModel.InstanceId);
    }

    /// <summary>
    /// Registers a queue with concurrent processing behaviour. RegisterInstanceSequentialQueue does
    /// the same with sequential behaviour.
    /// </summary>
    public override bool RegisterInstanceConcurrentQueue(string queueId, List<Processor> processors, TaskQueueSettings settings)
    {
      return this.Application.RegisterQueue(queueId, processors, settings, MFTaskQueueProcessingBehavior.MFProcessingBehaviorConcurrent);
    }

    public bool RegisterInstanceSequentialQueue(string queueId, List<Processor> processors, TaskQueueSettings settings)
    {
      return this.Application.RegisterQueue(queueId, processors, settings, MFTaskQueueProcessingBehavior.MFProcessingBehaviorSequential);
    }

    /// <summary>
    /// destroy is passed through unchanged to StopQueueAsync.
    /// </summary>
    public async Task<bool> UnregisterInstanceConcurrentQueueAsync(string queueId, bool destroy = false)
    {
      return await this.Application.StopQueueAsync(queueId, destroy);
    }

    #endregion Protected Methods

    #region Task Implementation
    /// <summary>
    /// Writes queued values that carry metadata (who set them and why) to the object.
    /// </summary>
    public override void SetMetadataWithMetametadataTask(ITaskProcessingJob<SetMetadataWithMetametadataDirective> job)
    {
      // Applies queued values together with their metametadata. A missing instance model ends the
      // task, and exceptions from setting metadata are not caught here.
      var payload = job.Directive;
      var instanceModel = this.InstanceModelManager.GetInstanceModel(payload.InstanceId) as DiscoveryInstanceModel;
      if (instanceModel == null)
      {
        return;
      }
      var values = payload.ChangedPropertyValues.Select(x => x.Deserialize()).ToList();
      var actor = new ActorWithMetametadata(instanceModel, this.Application, MFIdentifierHelper.CachedPropertyDefs, MFIdentifierHelper.CachedClassWorkflowIds);
      actor.SetMetadata(this.ApplicationContext.PermanentVault, instanceModel, MFUtils.ParseObjVerString(payload.ObjVerString), values, payload.IsOverwrite, null, out _);
    }

    public override void SetMetadataTask(ITaskProcessingJob<SetMetadataDirective> job)
    {
      var payload = job.Directive;
      var instanceId = payload.InstanceId;

      var instanceModel = this.InstanceModelManager.GetInstanceModel(instanceId) as DiscoveryInstanceModel;
      if (instanceModel == null)
      {
        return;
      }
      instanceModel.Logger?.Trace($"Received SetMetadataTask call.");

      var objectVersion = MFUtils.ParseObjVerString(payload.ObjVerString);
      // For external repository objects, the parsed version is completed with the repository name,
      // the object id and the extended version fields from the directive.
      if (!string.IsNullOrEmpty(payload.ExternalRepositoryName))
      {
        objectVersion.ExternalRepositoryName = payload.ExternalRepositoryName;
        objectVersion.ExternalRepositoryObjectID = payload.ExternalRepositoryObjectId;
        objectVersion.VersionEx = new ObjVerVersionClass
        {
          ExternalRepositoryVersionID = payload.VersionExExternalRepositoryVersionId,
          ExternalRepositoryVersionSortKey = payload.VersionExExternalRepositoryVersionSortKey,
          ExternalRepositoryVersionSortKeyAsString = payload.VersionExExternalRepositoryVersionSortKeyAsString,
          Type = (MFObjVerVersionType)payload.VersionExType,
          Version = payload.VersionExVersion
        };
      }

      var valuesToAdd = new List<PropertyValue>();
      foreach (var propertyValue in payload.ChangedPropertyValues)
      {
        valuesToAdd.Add(propertyValue.Deserialize());
      }
      // Blocks the task's thread in 10-second sleeps while the instance is in a scheduled pause,
      // so the write waits for the pause to end.
      while (instanceModel.State.IsInScheduledPause)
      {
        System.Threading.Thread.Sleep(10000);
      }
      var mappings = MFIdentifierHelper.CachedPropertyDefs;
      var docTypeMappings = MFIdentifierHelper.CachedClassWorkflowIds;
      var actor = new DiscoveryActor(instanceModel, this.Application, mappings, docTypeMappings);
      try
      {
        var metric = Stopwatch.StartNew();

        var objectReference = new ObjectReference(objectVersion.ObjID);
        using (var loggingContext = instanceModel.Logger?.BeginLoggingContext($"{objectReference}"))
        {
          var changedOvap = DiscoveryActorHelper.SetMetadata(this.ApplicationContext.PermanentVault, instanceModel, loggingContext,
                              payload.IsPromotion, objectVersion, valuesToAdd, actor, payload.IsOverwrite);
          metric.Stop();

          // Timing is recorded only when ShowMetricLogs is on in the configuration.
          if (instanceModel.ConfigCanBeNull.ShowMetricLogs)
          {
            var metricNew = new Metric()
            {
              Server = instanceModel.State.ServerGuid,
              MetricName = "DiscoveryActorHelper.SetMetadata",
              ElapsedDuration = metric.ElapsedMilliseconds,
            };
            instanceModel.State.Metrics.AddMetric(metricNew);
          }

          // If the object was modified, log its ObjID in the statistics so that it's accessible in the dashboard.
          if (changedOvap != null)
          {
            var scenarioState = instanceModel.State.ScenarioState as DiscoveryScenarioState;
            lock (instanceModel.LockObject)
            {
              scenarioState.AddModifiedObject(changedOvap.ObjVer.ObjID);
            }
          }
        }
      }
      catch (Exception e)
      {
        // Failures are logged, and the method then returns normally.
        instanceModel.Logger?.Error(e, $"Failed to set metadata.");
      }
    }

    /// <summary>
    /// Runs one queued batch. Each version string becomes an AnalyzeObject extension-method call,
    /// which blocks in ExecuteCustomExtensionMethod until that object's analysis ends, so objects
    /// are handled one after another. A cancelled instance stops the rest of the batch.
    /// </summary>
    public override void AnalyzeObjectsTask(ITaskProcessingJob<AnalyzeObjectsDirective> job)
    {
      var payload = job.Directive;
      var instanceId = payload.InstanceId;

      var instanceModel = this.InstanceModelManager.GetInstanceModel(instanceId) as DiscoveryInstanceModel;
      foreach (var objVerString in payload.ObjectsToAnalyze)
      {
        instanceModel.Logger?.Debug($"Received AnalyzeObjectsTask call for {objVerString}.");

        // Is the instance still running?
        if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
        {
          instanceModel.Logger?.Warn($"Cancellation was requested, skipping remaining AnalyzeObjectsTask calls");
          return;
        }

        // Serialize a directive for the analysis extension method.
        var directive = new AnalyzeObjectDirective() { InstanceId = instanceId, ObjVerString = objVerString };
        var inputs = new Dictionary<string, object>() { { "data", JsonConvert.SerializeObject(directive) } };

        // Execute the extension method.
        this.VaultApplication.ApplicationContext.PermanentVault.ExtensionMethodOperations.ExecuteVaultExtensionMethodEx(Application.AppGuid.ToString(), this.Guid.ToString(), instanceId, CommandHelper.GetActionCommand(CommandHelper.Commands.AnalyzeObject), JsonConvert.SerializeObject(inputs));
      }
    }

    /// <summary>
    /// Runs a queued command as an extension method, but only on the main node; other nodes drop
    /// it. The command receives an InstanceDirective for the instance as its data.
    /// </summary>
    internal void ExecuteCustomExtensionMethodTask(ITaskProcessingJob<ExecuteCustomExtensionMethodDirective> job)
    {
      var payload = job.Directive;
      var iId = payload.InstanceId;
      var cMet = payload.ExtensionMethod;
      var iModel = this.InstanceModelManager.GetInstanceModel(iId);
      iModel.Logger?.Debug($"Received ExecuteCustomExtensionMethodTask call.");
      if (!iModel.State.IsMainNode)
      {
        iModel.Logger?.Debug($"Server is not the main node, skipping ExecuteCustomExtensionMethodTask.");
        return;
      }
      var directive = new InstanceDirective() { InstanceId = iId };
      var inputs = new Dictionary<string, object>() { { "data", JsonConvert.SerializeObject(directive) } };
      this.ApplicationContext.PermanentVault.ExtensionMethodOperations.ExecuteVaultExtensionMethodEx(Application.AppGuid.ToString(), this.Guid.ToString(), iId, cMet, JsonConvert.SerializeObject(inputs));
    }

    /// <summary>
    /// Broadcast handler that registers this node's processors for the instance, reading only the
    /// first message's directive. A new token source is set first, so processors start uncancelled.
    /// Concurrent processors are registered only in Running: with 0 while managed retrieval is
    /// unfinished on a node that runs it, and with -1 otherwise.
    /// </summary>
    public override void RegisterTaskQueuesTask(IBroadcastProcessingJob<InstanceDirective> job)
    {
      var payload = job.Messages.FirstOrDefault().Directive;
      var iId = payload.InstanceId;
      var curServerGuid = job.CurrentServerGuid.ToString();
      var instanceModel = this.InstanceModelManager.GetInstanceModel(iId) as DiscoveryInstanceModel;
      var configuration = instanceModel.ConfigCanBeNull as DiscoveryConfiguration;
      instanceModel.Logger?.Trace($"Received RegisterTaskQueuesTask call on server {curServerGuid}.");

      instanceModel.CancellationTokenSource = new CancellationTokenSource();

      if (!instanceModel.AreSequentialProcessorsRegistered && configuration.Enabled)
      {
        instanceModel.RegisterSequentialProcessors();
      }
      else if (instanceModel.AreSequentialProcessorsRegistered)
      {
        instanceModel.Logger?.Warn($"Sequential processors are already registered.");
      }

      if (!instanceModel.AreConcurrentProcessorsRegistered && configuration.Enabled)
      {
        switch (instanceModel.State.RunState)
        {
          case RunStateEnum.Running:
            if (this.TryGetComponent(instanceModel.InstanceId, out DiscoveryComponent discoveryComponent))
            {
              if (instanceModel.State.ScenarioState.ManagedRetrievalCompletionTime == DateTime.MinValue
                    && instanceModel.State.RunningOnThisNode)
              {
                instanceModel.RegisterConcurrentProcessors(this.ApplicationContext, 0);
              }
              else
              {
                instanceModel.RegisterConcurrentProcessors(this.ApplicationContext, -1);
              }
            }
            break;
        }
      }
      else if (instanceModel.AreSequentialProcessorsRegistered)
      {
        instanceModel.Logger?.Warn($"Sequential processors are already registered.");
      }
    }

    #endregion Task Implementation

    #region IDisposable

    /// <summary>
    /// Skipped once disposed. With disposing true, each discovery component is disposed before the
    /// base. With disposing false, this method disposes nothing.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (!this.disposed)
      {
        if (disposing)
        {
          foreach (var component in this.GetComponentsOfType<DiscoveryComponent>())
          {
            component.Dispose();
          }
          // Dispose all other unmanaged and managed objects.
          base.Dispose(disposing);
        }
      }
    }

    #endregion IDisposable
  }
}
