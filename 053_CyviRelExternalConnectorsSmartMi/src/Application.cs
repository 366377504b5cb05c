using SolviVio.MultiserverMode;
using SolviVio;
using System.Collections.Generic;
using MFilesAPI;
using SolviVio.AppTasks;
using SolviVio.Configuration;
using SolviVio.Common;
using CyviRel.ExternalConnectors.SmartMigration.BatchProcessor;
using CyviRel.Extensibility.Framework;
using CyviRel.BatchProcessor;
using CyviRel.Extensibility.Applications;
using CyviRel.BatchProcessor.Components;
using CyviRel.BatchProcessor.Helpers;
using System.Threading;
using System.Linq;
using SolviVio.Common.ApplicationTaskQueue;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.Utilities;
using CyviRel.AIVaultAppFramework.Helpers;

namespace CyviRel.ExternalConnectors.SmartMigration
{
    /// <summary>
    /// The main application class.
    /// </summary>
    public class Application : LicensedVaultApplication<LicenseContentBase>, IBatchProcessorApplication
    {
        /// <summary>
        /// These task type strings are the keys in TaskHandlers and travel in broadcast messages.
        /// Every server must use identical values, or it will not dispatch the tasks.
        /// </summary>
        internal static readonly string taskTypeResetAndRefreshIndexers = "TaskType.ResetAndRefreshIndexers";

        internal static readonly string taskTypeRefreshIndexers = "TaskType.RefreshIndexers";

        /// <summary>
        /// This is the queue id shared by every server. Both registration and the broadcast calls
        /// must use this same value.
        /// </summary>
        internal static readonly string taskQueueId = "CyviRel.SmartMigration.Task.Q";

        internal static readonly string componentId = "CyviRel.ExternalConnectors.SmartMigration.BatchProcessor.SmartMigrationComponent";

        /// <summary>
        /// Use this to check .NET Framework Runtime version. This can be used for accessing Framework specific features.
        /// </summary>
        public CyviRel.Extensibility.Framework.Utilities.DotNetFrameworkDetection.DotNetVersion InstalledDotNetFrameworkVersion { get; }

        /// <summary>
        /// The multi-service that hosts the smart migration background processor.
        /// </summary>
        public SmartMigrationMultiService SmartMigrationBatchProcessor { get; private set; }

        /// <summary>
        /// This is read after CreateServices. Before then, the array holds a single null entry.
        /// </summary>
        public override IEnumerable<Extensibility.Applications.IService> Services => new Extensibility.Applications.IService[] { SmartMigrationBatchProcessor };

        /// <summary>
        /// The background task processor that is currently in use.
        /// Note:
        /// This is defined as public so that you can access and send broadcast/non-broadcast messages across vault(s) from a registered component of this vault application, mostly from a shared assembly.
        /// </summary>
        public AppTaskBatchProcessor AppTaskBatchProcessor { get; set; }

        /// <summary>
        /// This stays null until RegisterTaskQueues runs.
        /// </summary>
        TaskQueueManager taskQueueManager;

        /// <summary>
        /// A mapping of "vaultGuid -> SetOfScheduledJobIds".
        /// </summary>
        /// <remarks>
        /// Returns the same dictionary with vault guids and a set of job ids on every call.
        /// </remarks>
        public Dictionary<string, HashSet<string>> JobsAlreadyScheduled
        {
            get
            {
                // Each get returns the same dictionary. Entries added through this property are
                // kept between calls.
                return this.jobsAlreadyScheduled;
            }
        }

        private readonly Dictionary<string, HashSet<string>> jobsAlreadyScheduled = new Dictionary<string, HashSet<string>>();

        internal Dictionary<string, HashSet<string>> EvaluatedObjects { get; } = new Dictionary<string, HashSet<string>>();

        ///<inheritdoc/>
        CyviRel.Extensibility.Applications.IApplicationContext IBatchProcessorApplication.ApplicationContext
        {
            get => this.ApplicationContext;
        }

        internal IApiHelper ApiHelper { get; set; } = new ApiHelper();

        /// <inheritdoc />
        public Application()
            : base()
        {
            // The version is detected once, at construction, and is never updated afterwards.
            this.InstalledDotNetFrameworkVersion = CyviRel.Extensibility.Framework.Utilities.DotNetFrameworkDetection.GetLatestInstalledDotNetVersion();
        }

        ///<inheritdoc/>
        protected override void CreateServices(IOperationContext operationContext)
        {
            this.SmartMigrationBatchProcessor = new SmartMigrationMultiService(operationContext, this, new BatchProcessor.InstanceModelManager(this.ApplicationContext));

            // The instance model manager is created before its host service exists, so the host is
            // linked here, after construction.
            this.SmartMigrationBatchProcessor.InstanceModelManager.SetHostService(this.SmartMigrationBatchProcessor);
            // This must run after the multi-service exists, because the task handlers call into
            // SmartMigrationBatchProcessor. It also creates taskQueueManager, which
            // EnableTaskPolling below relies on.
            this.RegisterTaskQueues();

            // Start the task processor polling background thread (as opposed to being purely event-driven).
            // This helps in the following scenario:
            //
            // Vault1 (this vault)... enqueues a broadcast message (or regular task) after completing a job ...
            // Vault2... polls for tasks once at application startup (i.e. Vault2 sees that there are no tasks to be performed) ...
            // Vault1... enqueues another broadcast message (or regular task) ...
            // Vault2... never sees the task because it only polls once at the application startup (as explained above).
            this.taskQueueManager.EnableTaskPolling(enable: true, segregatePollingFromEventHandling: false);
        }

        ///<inheritdoc/>
        public string GetObjIdAsString(ObjID objId)
        {
            // This gives three parts joined by "|": the object id string, the external repository
            // name and the external object id. Callers that split the text depend on this order
            // and separator.
            return $"{objId.ObjIDString()}|{objId.ExternalRepositoryName}|{objId.ExternalRepositoryObjectID}";
        }

        /// <summary>
        /// Register the task queue with the Task Processor so that the application is aware of the queues that it would be working with.
        /// </summary>
        private void RegisterTaskQueues()
        {
            // Create a master stop token that can be used by the task scheduler.
            var masterStopCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(this.StopToken);

            // Create and start the task queue manager.
            this.taskQueueManager = new TaskQueueManager(this.ApplicationContext.PermanentVault, 30, true);

            // Create the task queue object(s).
            // Note:
            // We need one per event handler (or one per application if there are multiple event handlers in our application).
            // This is used to de-multiplex the broadcast messages.
            var qHandlerTaskResetAndRefreshIndexers = new AppTaskBatchProcessorSettings()
            {
                QueueDef = new TaskQueueDef()
                {
                    TaskType = TaskQueueManager.TaskType.All,
                    Id = Application.taskQueueId,
                    ProcessingBehavior = MFTaskQueueProcessingBehavior.MFProcessingBehaviorConcurrent,
                    MaximumPollingIntervalInSeconds = 30,
                    LastBroadcastId = string.Empty,
                },
                PermanentVault = this.ApplicationContext.PermanentVault,
                MaxConcurrentBatches = 10,
                MaxConcurrentJobs = 50,

                TaskHandlers = new Dictionary<string, TaskProcessorJobHandler>
                {
                    { taskTypeResetAndRefreshIndexers, this.ResetAndRefreshIndexersTask },
                    { taskTypeRefreshIndexers, this.RefreshIndexersTask },
                },
                TaskQueueManager = this.taskQueueManager,
                EnableAutomaticTaskUpdates = true,
                DisableAutomaticProgressUpdates = false,
                PollTasksOnJobCompletion = true,
            };

            // The token is linked to StopToken, so stopping the application also cancels queued
            // and running jobs.
            this.AppTaskBatchProcessor = new AppTaskBatchProcessor(qHandlerTaskResetAndRefreshIndexers, masterStopCancellationTokenSource.Token);
        }

        /// <summary>
        /// Resets and refreshes the indexers locally and sends broadcast messages to all the vaults where the application is installed.
        /// </summary>
        public void BroadcastResetAndRefreshIndexers(string instanceId, bool notifyEmptyObjectsSet = false)
        {
            InstanceDirective iDirective = new InstanceDirective { InstanceId = instanceId, NotifyEmptyObjectsSet = notifyEmptyObjectsSet };
            // The instance id goes straight to the local reset. Passing null or an unknown id has
            // whatever effect the multi-service gives it.
            this.SmartMigrationBatchProcessor.ResetAndRefreshIndexers(instanceId);
            // The local reset runs first, so this server is updated before the broadcast is
            // queued. The directive carries the instance id (and the empty-set flag) as bytes,
            // because receiving servers only see the task payload.
            this.AppTaskBatchProcessor.SendBroadcastMessageSafe(true, Application.taskQueueId, taskTypeResetAndRefreshIndexers, iDirective.ToBytes());
        }

        /// <summary>
        /// Sends broadcast messages to all the vaults where the application is installed.
        /// </summary>
        public void BroadcastRefreshIndexers()
        {
            this.SmartMigrationBatchProcessor.RefreshIndexers();
            // This task type carries no payload. RefreshIndexersTask never reads job data, so null
            // is expected here.
            this.AppTaskBatchProcessor.SendBroadcastMessageSafe(true, Application.taskQueueId, Application.taskTypeRefreshIndexers, null);
        }

        /// <summary>
        /// Will be invoked when processing broadcast/non-broadcast messages.
        /// </summary>
        /// <param name="job">Task job argument</param>
        internal void ResetAndRefreshIndexersTask(TaskProcessorJob job)
        {
            // The payload must parse as an InstanceDirective. A broadcast of this task type with
            // any other payload reaches this line unchanged.
            var directive = TaskQueueDirective.Parse<InstanceDirective>(job.AppTaskData);
            this.SmartMigrationBatchProcessor.ResetAndRefreshIndexers(directive.InstanceId);
        }

        /// <summary>
        /// Will be invoked when processing broadcast/non-broadcast messages.
        /// </summary>
        /// <param name="job">Task job argument</param>
        internal void RefreshIndexersTask(TaskProcessorJob job)
        {
            // A refresh needs no instance, so the job data is ignored.
            this.SmartMigrationBatchProcessor.RefreshIndexers();
        }
    }
}
