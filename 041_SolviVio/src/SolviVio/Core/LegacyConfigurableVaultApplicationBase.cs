namespace SolviVio.Core
{
    using SolviVio.Common;
    using SolviVio.Common.ApplicationTaskQueue;
    using SolviVio.Configuration;
    using SolviVio.Configuration.AdminConfigurations;
    using MFilesAPI;
    using System;
    using SolviVio.MultiserverMode;
    using System.Linq;
    using SolviVio.Resources;

    /// <summary>
    /// A base for legacy configurable vault applications.
    /// </summary>
    /// <typeparam name="TSecureConfiguration">The secure configuration class to use. Must be XML-serializable.</typeparam>
    /// <remarks>This class supports a legacy task queue and rebroadcasting of vault extension method calls.</remarks>
    public class LegacyConfigurableVaultApplicationBase<TSecureConfiguration> : ConfigurableVaultApplicationBase<TSecureConfiguration>, IRebroadcastsVaultExtensionMethods
        where TSecureConfiguration : class, new()
    {
        /// <summary>
        /// The separate task queue manager used by this legacy application base.
        /// </summary>
        public TaskQueueManager TaskQueueManager { get; protected set; }

        /// <summary>
        /// Clears the common task manager and initializes the legacy task queue manager instead.
        /// </summary>
        protected override void InitializeTaskManager()
        {
            // Both the common resolver and the common manager are nulled so that only the legacy
            // TaskQueueManager is left running.
            TaskQueueResolver = null;
            TaskManager = null;

            InitializeTaskQueueManager();
        }

        /// <summary>
        /// Sets up and initializes the legacy task queue manager.
        /// </summary>
        protected virtual void InitializeTaskQueueManager()
        {
            var vaultServerVersion = PermanentVault.GetServerVersionOfVault();
            // On servers at or above this version the task queue starts without checking any
            // feature flags.
            if (MFUtils.IsAtleast(vaultServerVersion, 20, 4, 8954, 0))
            {
                TaskQueueManager = new TaskQueueManager(PermanentVault, 30, true);
                return;
            }

            // In older versions these feature flags must be set, or else it's impossible to have 
            // robust control over forwarding requests to the Processing Center
            var feature4063TaskQueueEnabled = FlaggedFeatureHelper.AckMode(vaultServerVersion.Display,
                "f4063_TaskQueue",
                @"\Server\FeatureFlags");
            var feature4063BroadcastChannelEnabled = FlaggedFeatureHelper.AckMode(vaultServerVersion.Display,
                "f4063_BroadcastChannel",
                @"\Server\FeatureFlags");

            // If either flag is off, TaskQueueManager stays null; anything that uses it must be
            // prepared for that.
            if (!feature4063TaskQueueEnabled ||
                !feature4063BroadcastChannelEnabled)
            {
                SysUtils.ReportInfoToEventLog(string.Format(TextResources.ApplicationTaskQueueFeatureNotEnabled, feature4063TaskQueueEnabled, feature4063BroadcastChannelEnabled));
                return;
            }

            // Attempt to start the task queue.
            TaskQueueManager = new TaskQueueManager(PermanentVault, 30, true);
        }

        /// <summary>
        /// Saves a new configuration.
        /// </summary>
        /// <param name="context">The context, if saving the configuration requires a specific vault. Must not be null.</param>
        /// <param name="configuration">The new configuration.</param>
        /// <param name="clientOps">Client operations to use.</param>
        /// <remarks>This method calls <see cref="OnConfigurationUpdated"/> and reverts the configuration if it fails.</remarks>
        public override void SaveConfiguration(IConfigurationRequestContext context, string configuration, ClientOperations clientOps)
        {
            // The previous configuration is captured before anything is saved so it can be
            // restored if the update fails.
            var oldConfiguration = Configuration;

            // This legacy base class does not understand app foldering.
            Configuration = ConfManager.SaveRedactedText(context, configuration);

            // The domain is updated before OnConfigurationUpdated runs, and a later revert does
            // not undo that update.
            clientOps.UpdateDomain(null);
            
            try
            {
                OnConfigurationUpdated(context, clientOps, oldConfiguration);
            }
            catch (Exception)
            {
                // Revert configuration change upon failure.
                Configuration = oldConfiguration;
                // The original exception is rethrown after the revert, so the caller still sees
                // the failure.
                throw;
            }
        }

        /// <summary>
        /// Invoked when a new configuration has been given to the vault application.
        /// </summary>
        /// <param name="context">Context for a specific vault. If <see cref="IConfigurationRequestContext.ForSpecificVault"/> is true, is is safe to continue using it. Otherwise this is an ordinary request context.</param>
        /// <param name="clientOps">Client operations to use.</param>
        /// <param name="oldConfiguration">The previous configuration.</param>
        /// <remarks>Overrides must be able to handle multithreaded execution - locking is expected in overrides where thread-global variables are altered.</remarks>
        protected virtual void OnConfigurationUpdated(IConfigurationRequestContext context, ClientOperations clientOps, TSecureConfiguration oldConfiguration)
        {
        }

        /// <summary>
        /// Obsoleted/Not supported.
        /// </summary>
        /// <param name="oldConfiguration"></param>
        protected sealed override void OnConfigurationUpdated(TSecureConfiguration oldConfiguration, bool updateExternals)
        {
            // The override is sealed and throws, so derived classes have to use the context-based
            // overload instead.
            throw new NotSupportedException($"Cannot be used with the legacy application base.");
        }

        /// <summary>
        /// Must return true if <see cref="BroadcastVaultExtensionMethodCall"/> can be called.
        /// </summary>
        /// <remarks>
        /// Returns true when <see cref="GetRebroadcastQueueId"/> returns a non-empty queue identifier.
        /// </remarks>
        public virtual bool CanRebroadcastVaultExtentionMethodCalls()
            => GetRebroadcastQueueId() != string.Empty;

        /// <summary>
        /// Returns an empty string, which implies that this method must be overriden.
        /// </summary>
        /// <returns>The identifier of a single broadcast app task queue that handles VEM call re-broadcasting.</returns>
        public virtual string GetRebroadcastQueueId() => string.Empty;

        /// <summary>
        /// Queues a VEM call to be handled in the rebroadcast task queue.
        /// </summary>
        /// <param name="vaultExtensionMethodProxyId">The ID of the vault extension method to call for broadcasting purposes.</param>
        /// <param name="currentUserId">The user session the queue task creation must be spawned in.</param>
        /// <param name="vault">The current vault.</param>
        /// <param name="inputParams">Input parameters are currently restricted to string-only format.</param>
        public void BroadcastVaultExtensionMethodCall(string vaultExtensionMethodProxyId, int currentUserId, MFilesAPI.Vault vault, System.Collections.Generic.IEnumerable<string> inputParams)
        {
            // When rebroadcasting is unavailable the call does nothing and raises no error.
            if (CanRebroadcastVaultExtentionMethodCalls())
            {
                // The input sequence is materialized with ToList here, so a null inputParams
                // throws at this point.
                TaskProcessorBase<AppTaskProcessorSettings>.BroadcastVaultExtensionMethodCall(GetRebroadcastQueueId(), currentUserId, vault, inputParams.ToList());
            }
        }
    }
}
