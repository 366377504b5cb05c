namespace CyviRel.SmartMetadata
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using CyviRel.Extensibility.Applications;
    using CyviRel.Extensibility.Framework.Applications;
    using CyviRel.Extensibility.Framework.Utilities;
    using CyviRel.ServerBackends.Common;
    using SolviVio.Common;
    using SolviVio.Common.ApplicationTaskQueue;
    using SolviVio.MultiserverMode;

    using Newtonsoft.Json.Linq;

    /// <summary>
    /// The vault application that hosts the metadata predictor services.
    /// </summary>
    public class MetadataPredictorApplication : VaultApplication, IDisposable
    {
        /// <summary>
        /// This is to be read from Manifest XML as part of Version.
        /// </summary>
        internal static string ServerVersion { get; private set; } = "0.0.0.0";

        /// <summary>
        /// This is to be read from Manifest XML which we use to show Version number in SmartMetadata UI.
        /// </summary>
        internal static string VaultAppVersion { get; private set; } = "0.0.0.0";

        /// <summary>
        /// The client id used for OAuth authentication.
        /// Must match the client id in the Keycloak configuration.
        /// </summary>
        /// <remarks>
        /// This value is hard-coded to facilitate authentication between the client and server sessions.
        /// It is required in the configuration file (tools/setup/config) in this VAF application project.
        /// </remarks>
        internal static readonly string clientId = "METADATA_PREDICTOR";

        /// <summary>
        /// The client secret used for OAuth authentication.
        /// Must match the client secret in the Keycloak configuration.
        /// </summary>
        /// <remarks>
        /// This value is hard-coded to facilitate authentication between the client and server sessions.
        /// It is required in the configuration file (tools/setup/config) in this VAF application project.
        /// </remarks>
        internal static readonly string clientSecret = "CLIENT_SECRET_PLACEHOLDER";

        /// <summary>
        /// The server id hard-coded to facilitate authentication between the client and server sessions.
        /// </summary>
        internal static readonly string serverId = "METADATA_PREDICTOR";

        /// <summary>
        /// The matcher server id hard-coded to facilitate authentication between the client and server sessions.
        /// </summary>
        internal static readonly string matcherServerId = "MATCHER";

        /// <summary>
        /// The minimum required .NET Framework version based on the targeted .NET Framework version.
        /// When building against another target, the minimum required version will change accordingly.
        /// </summary>
        internal static DotNetFrameworkDetection.DotNetVersion MinimumRequiredDotNetFrameworkVersion
        {
            get; 
        } = (DotNetFrameworkDetection.DotNetVersion)461808;
        
        /// <summary>
        /// This queue id is used in the queue definition and must be the same for every component
        /// that adds tasks to this queue.
        /// </summary>
        public static readonly string taskQueueId = "CyviRel.SmartMetadata.Task.Q";

        /// <summary>
        /// Producers must enqueue with exactly this string, or RunListSyncTask is never called for
        /// their tasks.
        /// </summary>
        public static readonly string taskTypeValueListSync = "TaskType.ValueListSync";

        /// <summary>
        /// The installed .NET Framework version
        /// </summary>
        internal DotNetFrameworkDetection.DotNetVersion InstalledDotNetFrameworkVersion { get; private set; }

        /// <summary>
        /// The services provided by this application.
        /// </summary>
        public override IEnumerable<IService> Services
        {
            get
            {
                // A new list is built on each access. It holds null until CreateServices has
                // assigned the factory.
                return new List<IService>() { factory };
            }
        }

        /// <summary>
        /// Factory that builds an intelligence.
        /// </summary>
        private MetadataPredictorIntelligenceService factory;

        private TaskQueueManager taskQueueManager;

        /// <summary>
        /// A class that can poll a vault for task queue tasks.
        /// </summary>
        private AppTaskBatchProcessor BatchProcessor { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        public MetadataPredictorApplication()
        {
            // This is read once at construction and compared against
            // MinimumRequiredDotNetFrameworkVersion.
            this.InstalledDotNetFrameworkVersion = DotNetFrameworkDetection.GetLatestInstalledDotNetVersion();
        }

        /// <summary>
        /// Creates the services of this application.
        /// </summary>
        /// <param name="operationContext">Operation context.</param>
        protected override void CreateServices(IOperationContext operationContext)
        {
            // The version comes from the application definition, not from the server.
            VaultAppVersion = ApplicationDefinition.Version.ToString(); // Proprietary version
            // This is the display string of the server that hosts the vault.
            ServerVersion = operationContext.TransactionVault.GetServerVersionOfVault().Display; // Publicly visible version

            // This runs before the queues and services exist, so the stored configuration already
            // holds a class property when the factory reads it.
            SetClassPropertyDefaultValue(operationContext);
            this.RegisterTaskQueues();

            // The factory receives BatchProcessor, so RegisterTaskQueues must run first or the
            // factory would get null.
            this.factory = new MetadataPredictorIntelligenceService(operationContext, this, this.BatchProcessor);

            // The queues are polled last because RunListSyncTask forwards to the factory. A task
            // picked up before the factory is assigned would hit a null reference.
            taskQueueManager.TriggerPolling();
        }

        /// <summary>
        /// Register the task queue processing functions.
        /// </summary>
        public void RegisterTaskQueues()
        {
            // The token is linked to StopToken, so stopping the application also cancels the batch
            // processor.
            var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(StopToken);

            // Setup task queue manager
            this.taskQueueManager = new TaskQueueManager(ApplicationContext.PermanentVault, 30);

            var batchProcessorSetting = new AppTaskBatchProcessorSettings();

            batchProcessorSetting.QueueDef = new TaskQueueDef()
            {
                TaskType = TaskQueueManager.TaskType.ApplicationTasks,
                Id = taskQueueId,
                ProcessingBehavior = MFilesAPI.MFTaskQueueProcessingBehavior.MFProcessingBehaviorConcurrent,
                MaximumPollingIntervalInSeconds = 30,
                LastBroadcastId = string.Empty
            };
            batchProcessorSetting.PermanentVault = ApplicationContext.PermanentVault;
            // One batch and one job at a time means value-list sync tasks run one after another,
            // even though the queue itself allows concurrent processing.
            batchProcessorSetting.MaxConcurrentBatches = 1;
            batchProcessorSetting.MaxConcurrentJobs = 1;
            // Only tasks whose type string equals taskTypeValueListSync have a handler. Tasks
            // enqueued with any other type are not processed by this processor.
            batchProcessorSetting.TaskHandlers = new Dictionary<string, TaskProcessorJobHandler>() {
                { taskTypeValueListSync, RunListSyncTask }
            };
            batchProcessorSetting.TaskQueueManager = this.taskQueueManager;
            batchProcessorSetting.EnableAutomaticTaskUpdates = true;
            batchProcessorSetting.DisableAutomaticProgressUpdates = false;
            batchProcessorSetting.PollTasksOnJobCompletion = true;

            this.BatchProcessor = new AppTaskBatchProcessor(batchProcessorSetting, tokenSource.Token);
        }

        /// <summary>
        /// Handler invoked by the batch processor for each value-list sync job.
        /// </summary>
        public void RunListSyncTask(TaskProcessorJob job)
        {
            this.factory.RunListSyncTask(job);
        }

        private void SetClassPropertyDefaultValue(IOperationContext operationContext)
        {
            // The "N" format gives 32 hex digits with no hyphens or braces. Lowercasing keeps the
            // storage name stable whatever the casing of the input.
            string configurationIdentifier = new Guid("BB76C88F-5D11-4EAE-B51D-F7FAD3AA8B4E").ToString("N").ToLower();

            // The name has the form "<app guid>.<id>.<id>", with every part in "N" format and
            // lowercase.
            string storageName = (ApplicationContext.Guid.ToString("N").ToLower() + "." + configurationIdentifier + "." + configurationIdentifier);

            // Read where the framework's configuration manager stores service configurations.
            var savedConfigs = operationContext.TransactionVault.NamedValueStorageOperations.GetNamedValues(MFilesAPI.MFNamedValueType.MFConfigurationValue, storageName);

            // A missing or non-string "active" value means no configuration has been saved yet, so
            // there is nothing to fill in. Without this check, JObject.Parse below would be handed
            // null.
            if (!(savedConfigs["active"] is string))
            {
                return;
            }

            var activeConfiguration = JObject.Parse((string)savedConfigs["active"]);
            var classProperty = activeConfiguration.SelectToken("$.customConfiguration.classProperty");
            if (classProperty == null || string.IsNullOrEmpty(classProperty.Value<string>())) 
            {
                if (!(activeConfiguration["customConfiguration"] is JObject))
                {
                    activeConfiguration["customConfiguration"] = new JObject();
                }

                activeConfiguration["customConfiguration"]["classProperty"] = "{CEBF9AC9-C60C-4240-9F50-723DBF3A5CA7}";
                // The whole active configuration is serialized back, so any other settings in it
                // are kept unchanged.
                savedConfigs["active"] = activeConfiguration.ToString();
                // Writing only happens when a default was applied, so an existing non-empty class
                // property is never overwritten.
                operationContext.TransactionVault.NamedValueStorageOperations.SetNamedValues(MFilesAPI.MFNamedValueType.MFConfigurationValue, storageName, savedConfigs);
            }
        }

        #region IDisposable
        // Flag: Has Dispose already been called?
        private bool disposed;

        /// <summary>
        /// Protected implementation of Dispose pattern.
        /// </summary>
        /// <param name="disposing">Whether the method is called from the Dispose method.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                // The task queue manager is released on every pass, including a finalizer pass.
                // The factory is released only on an explicit Dispose.
                this.taskQueueManager?.Dispose();

                if (disposing)
                {
                    // Dispose managed state (managed objects) here.
                    if (this.factory != null)
                    {
                        this.factory.Dispose();
                    }
                }

                factory = null;
                // Setting this flag makes any later Dispose call a no-op, so nothing is disposed
                // twice.
                this.disposed = true;
            }
        }

        /// <summary>       
        /// Dispose method from IDisposable. This is needed to free up some static components in VAF which handle the Connection with Database.
        /// In MFilesServerApplication.Dispose(bool disposing) it calls ApplicationBase.DetachFromVault();          
        /// </summary>
        public new void Dispose()
        {
            // Dispose of resources held by this instance.
            this.Dispose(true);

            // Suppress finalization of this disposed instance.
            GC.SuppressFinalize(this);
        }
        #endregion IDisposable
    }
}
