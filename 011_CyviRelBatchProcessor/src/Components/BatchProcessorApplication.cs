/*
 * Abstract vault-application base for batch processing. Initialize sets up logging and the
 * identifier caches, runs base initialization, then throws if BatchProcessor is still null;
 * otherwise it starts the service and adjusts the task manager. Queue registration and stop calls
 * record in NodeStatus.InstanceQueueState whether each queue ID is attached. The Queue* methods
 * add a typed directive task only when the task manager reports that queue as registered. Status
 * broadcasts from other instances are collected in OtherInstancesStatus under a lock, and each
 * newer status request schedules a delayed cleanup of older entries; PrepareToStop then tears
 * everything down in a fixed order.
 */
using CyviRel.AIVaultAppFramework.Helpers;
using CyviRel.AIVaultAppFramework.VaultApplications;
using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.BatchProcessor.Helpers.Directives;
using CyviRel.BatchProcessor.Models;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework;
using CyviRel.Extensibility.Framework.IntelligenceServices.Declaration;
using CyviRel.Extensibility.Framework.Utilities;
using SolviVio.AppTasks;
using SolviVio.Common;
using SolviVio.Configuration.Logging;
using SolviVio.Configuration.Logging.NLog;
using Polly.Wrap;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Task = System.Threading.Tasks.Task;

namespace CyviRel.BatchProcessor.Components
{
    /// <summary>
    /// Base for vault applications.
    /// </summary>
    public abstract class BatchProcessorApplication<TConfig>
        : LicensedVaultApplicationWithTaskManager, IBatchProcessorApplication
        where TConfig : class, IIntelligenceComponentConfiguration, new()
    {
        /// <summary>
        /// Latest status request time accepted so far; it only moves forward and starts at
        /// DateTime.MinValue, so the first request always counts.
        /// </summary>
        protected DateTime statusLastRequested;

        protected SolviVio.Configuration.Logging.ILogger logger;

        /// <summary>
        /// Keyed by each directive's GeneratedFromGuid, so one sender keeps only its most recent
        /// status; the dictionary itself is the lock object shared by the update, request and
        /// cleanup methods.
        /// </summary>
        public Dictionary<string, StatusBroadcastDirective> OtherInstancesStatus { get; set; } =
            new Dictionary<string, StatusBroadcastDirective>();

        /// <summary>
        /// Copies every message's directive into the map, overwriting any earlier entry from the
        /// same GeneratedFromGuid.
        /// </summary>
        protected void UpdateOtherInstancesStatus(IBroadcastProcessingJob<StatusBroadcastDirective> job)
        {
            lock (OtherInstancesStatus)
            {
                foreach (var message in job.Messages)
                {
                    OtherInstancesStatus[message.Directive.GeneratedFromGuid] = message.Directive;
                }
            }
        }

        protected void SetStatusRequested(DateTime requestTime)
        {
            lock (OtherInstancesStatus)
            {
                // Only a strictly newer request schedules a cleanup; an equal or older request
                // time changes nothing.
                if (requestTime > statusLastRequested)
                {
                    statusLastRequested = requestTime;
                    // The continuation runs on the thread pool about two minutes later and is not
                    // awaited; for a request at time T it removes entries sent before T minus one
                    // second, so statuses sent in the last second before T, or after it, survive.
                    Task.Delay(TimeSpan.FromMinutes(2))
                        .ContinueWith(t => CleanUpOtherInstancesStatus(requestTime.AddSeconds(-1)));
                }
            }
        }

        private void CleanUpOtherInstancesStatus(DateTime cutOffTime)
        {
            lock (OtherInstancesStatus)
            {
                // ToArray takes a snapshot of the values, so entries can be removed from the
                // dictionary while looping.
                foreach (var other in OtherInstancesStatus.Values.ToArray())
                    if (other.SentAt < cutOffTime)
                        OtherInstancesStatus.Remove(other.GeneratedFromGuid);
            }
        }

        #region Abstract Methods

        protected abstract override void CreateServices(IOperationContext operationContext);

        public abstract bool BroadcastUnregisterProcessors(string instanceId);

        public abstract bool BroadcastRegisterProcessors(string instanceId);

        public abstract bool BroadcastCancelToken(string instanceId);

        #endregion Abstract Methods

        #region Public Properties

        /// <summary>
        /// May be null; UpdateInstanceQueueStatus then records nothing, and PrepareToStop creates
        /// one with OnlineSince set to DateTime.MinValue.
        /// </summary>
        public NodeStatus NodeStatus { get; set; }

        private void UpdateInstanceQueueStatus(string queueId, bool queueRegistered)
        {
            if (NodeStatus == null)
                return;

            // Upsert: adds the queue ID on first sight and overwrites its flag afterwards.
            if (NodeStatus.InstanceQueueState.ContainsKey(queueId))
                NodeStatus.InstanceQueueState[queueId] = queueRegistered;
            else
                NodeStatus.InstanceQueueState.Add(queueId, queueRegistered);
        }

        /// <summary>
        /// The ID of the system user.
        /// </summary>
        public virtual int SystemUserId => -102; //MFBuiltInVaultAccount.MFBuiltInVaultAccountSpecialSystem

        /// <summary>
        /// Set once in the constructor from the latest installed .NET Framework version.
        /// </summary>
        public DotNetFrameworkDetection.DotNetVersion InstalledDotNetFrameworkVersion { get; }

        #endregion Public Properties

        #region Public Services

        /// <summary>
        /// Service: batch processing operations.
        /// </summary>
        public BatchProcessorService<TConfig> BatchProcessor { get; protected set; }

        #endregion Public Services

        #region Vault Application Framework

        /// <summary>
        /// BatchProcessor can be null before services are created and after PrepareToStop.
        /// </summary>
        public override IEnumerable<IService> Services =>
            new IService[] { BatchProcessor, vaultTransactionRunner };

        #endregion Vault Application Framework

        public BatchProcessorApplication()
        {
            //Check what version is installed
            InstalledDotNetFrameworkVersion = DotNetFrameworkDetection.GetLatestInstalledDotNetVersion();
        }

        public override void Initialize(IOperationContext operationContext, IApplicationContext applicationContext)
        {
            // Logging is replaced and bound to the permanent vault first, so that every later step
            // in startup can log, and output to an attached debugger is turned off.
            LogManager.Current = new NLogLogManager();
            LogManager.Initialize(applicationContext.PermanentVault);
            LogManager.EnableLoggingToAttachedDebugger(false);

            //Create the identifier caches for this vault.
            MFIdentifierHelper.CreateCaches(applicationContext.PermanentVault, logger);

            //Initialize services etc.
            base.Initialize(operationContext, applicationContext);

            // Base initialization is expected to have created BatchProcessor; without it the
            // application refuses to start.
            if (BatchProcessor == null)
                throw new ApplicationException("Service failed to instantiate, vault app cannot start.");

            BatchProcessor.Start(operationContext);

            // Skipped when no task manager exists; the value -1 is assigned as is.
            if (taskManager != null)
                taskManager.MaxConcurrency = -1;
        }

        public override void Uninitialize(IOperationContext operationContext, IApplicationContext applicationContext)
        {
            logger?.Info($"{ApplicationDefinition.Name} application uninitializing.");
            base.Uninitialize(operationContext, applicationContext);
        }

        public override void PrepareToStop(IOperationContext operationContext, IApplicationContext applicationContext)
        {
            logger?.Info($"{ApplicationDefinition.Name} application preparing to stop.");

            // Components are unloaded before the task manager is shut down.
            BatchProcessor?.UnloadComponents(operationContext);

            if (NodeStatus == null)
                NodeStatus = new NodeStatus { OnlineSince = DateTime.MinValue };

            if (taskManager != null && taskManager.IsProcessing())
            {
                using (var cancelTokenSource = new System.Threading.CancellationTokenSource())
                {
                    // Shutdown runs on a worker thread and the caller waits at most 15 seconds;
                    // either way stopping continues afterwards.
                    if (Task.Run(() => taskManager?.ShutdownAsync().GetAwaiter().GetResult(), cancelTokenSource.Token)
                        .Wait(System.TimeSpan.FromSeconds(15)))
                    {
                        logger?.Trace($"Task manager shutdown completed successfully.");
                    }
                    else
                    {
                        // On timeout the token is canceled and a warning logged instead of waiting
                        // longer.
                        cancelTokenSource.Cancel();
                        logger?.Warn($"Task manager shutdown was canceled due to timeout.");
                    }
                }
            }

            // With the reference cleared, RegisterQueue returns false and the Queue* methods add
            // no tasks.
            taskManager = null;
            
            logger?.Info($"Logging stopping");
            // Logging stops before base.PrepareToStop and before the service is disposed.
            LogManager.Shutdown();
            
            base.PrepareToStop(operationContext, applicationContext);

            // The service is disposed and its reference cleared last.
            BatchProcessor?.Dispose();
            BatchProcessor = null;
            taskManager?.Dispose();
        }

        public string GetObjVerAsStringFromDirective(SetMetadataDirective directive)
        {
            // Builds "ObjVerString|ExternalRepositoryName|ExternalRepositoryObjectId";
            // GetObjVerAsString builds the same shape from an ObjVer, so keys from a directive and
            // from an ObjVer can be compared, e.g. "V|R|7" for object version V, repository R and
            // ID 7.
            return directive.ObjVerString + "|" + directive.ExternalRepositoryName +
                   "|" + directive.ExternalRepositoryObjectId;
        }

        public string GetObjVerAsString(MFilesAPI.ObjVer objVer)
        {
            return objVer.ObjVerString() + '|' + objVer.ObjID.ExternalRepositoryName + '|' + objVer.ObjID.ExternalRepositoryObjectID;
        }

        /// <summary>
        /// Returns the number of active tasks in the task processor.
        /// </summary>
        /// <returns></returns>
        public int GetActiveTaskCount()
        {
            // Counts the IDs from GetActiveTaskIds; a task manager must exist.
            return taskManager.GetActiveTaskIds().Count();
        }

        public bool RegisterQueue(string queueId,
            List<Processor> processors,
            TaskQueueSettings settings,
            MFilesAPI.MFTaskQueueProcessingBehavior behavior)
        {
            // Returns true only when the task manager hands back a queue; every outcome, including
            // an exception, records the queue's state before returning or rethrowing.
            try
            {
                if (taskManager == null)
                {
                    UpdateInstanceQueueStatus(queueId, false);
                    return false;
                }

                var queue = taskManager.RegisterQueue(queueId, processors, behavior, settings);
                if (queue != null)
                {
                    UpdateInstanceQueueStatus(queueId, true);
                    return true;
                }

                UpdateInstanceQueueStatus(queueId, false);
                return false;

            }
            catch (Exception)
            {
                UpdateInstanceQueueStatus(queueId, false);
                // The queue is marked not registered before the exception is passed on to the
                // caller.
                throw;
            }
        }

        public async System.Threading.Tasks.Task<bool> StopQueueAsync(string queueId, bool destroy = false)
        {
            // Detaching runs on a thread-pool task; any exception yields false and leaves the
            // queue's recorded state unchanged.
            return await Task.Run(async () =>
            {
                try
                {
                    await taskManager.DetachQueueAsync(queueId);

                    // With destroy set, the vault task queue is also cleared and destroyed after
                    // detaching.
                    if (destroy)
                        ApplicationContext.PermanentVault.ApplicationTaskOperations.ClearAndDestroyTaskQueue(queueId);

                    UpdateInstanceQueueStatus(queueId, false);

                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }

        public void QueueSetMetadata(string queueId, SetMetadataDirective directive)
        {
            // The result is null when no task manager exists; null and false both skip adding the
            // task, without telling the caller.
            var queueIsRegistered = taskManager?.IsQueueRegistered(queueId);
            if (queueIsRegistered != null && queueIsRegistered.Value)
                AddTask(queueId, "TaskType.SetMetadata", directive);
        }

        public void QueueSetMetadataWithMetametadata(string queueId, SetMetadataWithMetametadataDirective directive)
        {
            var queueIsRegistered = taskManager?.IsQueueRegistered(queueId);
            if (queueIsRegistered != null && queueIsRegistered.Value)
                AddTask(queueId, "TaskType.SetMetadataWithMetametadata", directive);
        }

        /// <summary>
        /// Unlike the SetMetadata variants, reports through its return value whether the task was
        /// queued.
        /// </summary>
        public bool QueueAnalyzeObjects(string queueId, AnalyzeObjectsDirective directive)
        {
            var queueIsRegistered = taskManager?.IsQueueRegistered(queueId);
            if (queueIsRegistered != null && queueIsRegistered.Value)
            {
                AddTask(queueId, "TaskType.TaskTypeAnalyzeObjects", directive);
                return true;
            }

            return false;
        }

        public bool QueueExecutionMethod(string queueId, string instanceId, string method)
        {
            var queueIsRegistered = taskManager?.IsQueueRegistered(queueId);
            if (queueIsRegistered != null && queueIsRegistered.Value)
            {
                // The directive carries only the target instance ID and the extension method name.
                var targetDirective = new ExecuteCustomExtensionMethodDirective
                {
                    InstanceId = instanceId,
                    ExtensionMethod = method
                };
                AddTask(queueId, "TaskType.ExecuteCustomExtensionMethod", targetDirective);
                return true;
            }

            return false;
        }


        /// <summary>
        /// Explicit interface implementation exposing the base class's ApplicationContext.
        /// </summary>
        IApplicationContext IBatchProcessorApplication.ApplicationContext => base.ApplicationContext;
    }
}
