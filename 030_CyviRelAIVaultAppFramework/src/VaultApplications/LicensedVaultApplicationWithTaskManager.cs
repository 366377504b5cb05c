using CyviRel.AIVaultAppFramework.Helpers;
using CyviRel.Extensibility.Applications;
using SolviVio.AppTasks;
using SolviVio.Common;
using SolviVio.Common.ApplicationTaskQueue;
using SolviVio.Configuration;

namespace CyviRel.AIVaultAppFramework.VaultApplications
{
    /// -------------------------------------------------------------------------------------------------------------------
    /// <summary>
    /// A <see cref="LicensedVaultApplication{TLicenseContent}"/> with task management capabilities.
    /// </summary>
    /// -------------------------------------------------------------------------------------------------------------------
    public abstract class LicensedVaultApplicationWithTaskManager : CyviRel.Extensibility.Framework.Applications.LicensedVaultApplication<LicenseContentBase>
    {
        /// <summary>
        /// Collects the task queues declared on this application; it is filled before the task
        /// manager exists so RegisterAll can hand them over.
        /// </summary>
        private TaskQueueResolver taskQueueResolver;
        /// <summary>
        /// Stays null when the vault does not support tasks; every task helper below then silently
        /// does nothing.
        /// </summary>
        protected TaskManager taskManager;
        protected VaultTransactionRunner vaultTransactionRunner;

        /// <summary>
        /// Whether the task manager is ready to be used.
        /// </summary>
        /// <remarks>The task manager will not be ready until the application is initialized and will not be ready
        /// if either task processing or background tasks are not supported by the current configuration of M-Files.</remarks>
        public bool IsTaskManagerReady => taskManager != null;

        /// <inheritdoc/>
        public override void Initialize(IOperationContext operationContext, IApplicationContext applicationContext)
        {
            base.Initialize(operationContext, applicationContext);

            // The base returns without creating services when the licence is not in force; the
            // task queues are then not set up either, so none of the application's tasks run.
            var licenseStatus = this.License?.LicenseStatus;
            if (this.IsGroundLinkProxy == false &&
                licenseStatus != MFilesAPI.MFApplicationLicenseStatus.MFApplicationLicenseStatusValid &&
                licenseStatus != MFilesAPI.MFApplicationLicenseStatus.MFApplicationLicenseStatusTrial &&
                licenseStatus != MFilesAPI.MFApplicationLicenseStatus.MFApplicationLicenseStatusGracePeriod)
                return;

            // Vault server doesn't like the original PermanentVault being shared across threads, so have a seperate one
            vaultTransactionRunner = new VaultTransactionRunner(ApplicationContext.PermanentVault, ApplicationContext.Guid.ToString());

            // The resolver must exist before InitializeTaskManager, which registers its queues
            // with the new manager.
            InitializeTaskQueueResolver();  // Must happen before manager but after base

            InitializeTaskManager();  // May not actually happen depending on server config

            // Queues registered here must be in place before StartTaskQueueProcessing checks
            // GetQueueIds, or processing is never started.
            if (this is IUsesTaskQueue usesTaskQueue)
                usesTaskQueue.RegisterTaskQueues();  // Must happen before start processing but after base + manager

            StartTaskQueueProcessing();  // May not actually happen <- can't if no applicable task manager is available
        }

        /// <summary>
        /// Initialize task queue resolver
        /// </summary>
        private void InitializeTaskQueueResolver()
        {
            taskQueueResolver = new TaskQueueResolver();
            taskQueueResolver.Include(this);
        }

        /// <summary>
        /// Initialize task manager
        /// </summary>
        private void InitializeTaskManager()
        {
            // Without support, an error is reported only when queues were declared, so
            // applications without queues stay quiet.
            if (TaskManager.IsSupported(ApplicationContext.PermanentVault))
            {
                taskManager = new TaskManager(GetType().Namespace, ApplicationContext.PermanentVault, vaultTransactionRunner);

                taskQueueResolver?.RegisterAll(taskManager);

                TaskStatusHelper.Attach(taskManager);
            }
            else if (taskQueueResolver != null && taskQueueResolver.GetQueues().Length > 0)
            {
                SysUtils.ReportErrorToEventLog("The application requires support for tasks. Please upgrade to M-Files 20.4 or later.");
            }
        }

        /// <summary>
        /// Possibly start processing tasks
        /// </summary>
        /// <returns><c>true</c> if processing started, otherwise <c>false</c>.</returns>
        private bool StartTaskQueueProcessing()
        {
            // Processing starts only with a manager, a non-zero interval and at least one queue;
            // otherwise it returns false and nothing polls.
            if (taskManager != null && taskManager.ProcessingInterval != System.TimeSpan.Zero && taskManager.GetQueueIds().Length > 0)
            {
                taskManager.StartProcessing();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds a task to a configured task queue
        /// </summary>
        /// <param name="queueId">The id of the target queue</param>
        /// <param name="taskType">The type of task</param>
        /// <param name="directive">A directive that may specify additional processing details or also contain task data</param>
        protected void AddTask(string queueId, string taskType, TaskDirective directive = null)
        {
            // A no-op when the task manager is not ready; the task is dropped without error.
            taskManager?.AddTask(ApplicationContext.PermanentVault, queueId, taskType, directive);
        }

        /// <summary>
        /// Broadcasts a task to all targets of a configured task queue
        /// </summary>
        /// <param name="queueId">The id of the target queue</param>
        /// <param name="taskType">The type of task</param>
        /// <param name="directive">A directive that may specify additional processing details or also contain task data</param>
        protected void BroadcastTask(string queueId, string taskType, BroadcastDirective directive = null)
        {
            taskManager?.SendBroadcast(ApplicationContext.PermanentVault, queueId, taskType, directive);
        }

        /// <summary>
        /// Cancels pending tasks
        /// </summary>
        /// <returns><c>true</c> when success, otherwise <c>false</c></returns>
        protected bool CancelPendingTasks()
        {
            try
            {
                if (taskManager != null)
                {
                    foreach (var activeTaskId in taskManager?.GetActiveTaskIds())
                    {
                        taskManager?.CancelActiveTask(ApplicationContext.PermanentVault, activeTaskId);
                    }
                    return true;
                }

                return false;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }
}
