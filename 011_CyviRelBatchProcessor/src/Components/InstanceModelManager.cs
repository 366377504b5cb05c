namespace CyviRel.BatchProcessor.Components
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using CyviRel.BatchProcessor.Components.Interfaces;
    using CyviRel.BatchProcessor.Components.State;
    using CyviRel.BatchProcessor.Configuration.Interfaces;
    using CyviRel.Extensibility.Applications;
    using SolviVio.AppTasks;
    using SolviVio.Configuration.Domain;
    using MFilesAPI;

    /// <summary>
    /// This class manages the instance models registered by the <see cref="IBatchProcessorApplication"/>.
    /// </summary>
    public abstract class InstanceModelManager : IInstanceModelManager
    {
        /// <summary>
        /// Is this a main node?
        /// </summary>
        protected bool isMainNode = false;

        /// <summary>
        /// The lock to use.
        /// </summary>
        protected readonly object lockObject = new object();

        /// <summary>
        /// The bridge to the Vault Application Framework.
        /// </summary>
        protected IBatchProcessorApplication Application { get; }

        /// <summary>
        /// The application context.
        /// </summary>
        public IApplicationContext ApplicationContext => this.Application?.ApplicationContext;

        /// <summary>
        /// The server's GUID.
        /// </summary>
        public string ServerGuid { get; private set; }

        /// <summary>
        /// Is this a main node?
        /// </summary>
        public bool IsMainNode
        {
            get
            {
                return this.isMainNode;
            }

            set
            {
                // The cached flag is updated before the loop, so models loaded later through
                // GetInstanceModel pick up the new value; an unchanged value skips the lock
                // entirely.
                if (this.isMainNode != value)
                {
                    this.isMainNode = value;
                    // Setting the flag pushes it into every loaded model's state, so all models
                    // agree with the manager on whether this is the main node.
                    lock (this.lockObject)
                    {
                        foreach (string iid in this.InstanceModels.Keys)
                        {
                            this.InstanceModels[iid].State.IsMainNode = value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Instance models by instance ID.
        /// </summary>
        public Dictionary<string, IInstanceModel> InstanceModels { get; set; } = new Dictionary<string, IInstanceModel>();

        /// <summary>
        /// Initializes a new instance of the <see cref="InstanceModelManager"/> class.
        /// </summary>
        /// <param name="application">Application.</param>
        /// <param name="serverGuid">Server GUID.</param>
        /// <param name="isMainNode">True if node isMain, else false.</param>
        public InstanceModelManager(IBatchProcessorApplication application, string serverGuid, bool isMainNode)
        {
            this.Application = application;
            this.ServerGuid = serverGuid;
            // This goes through the property setter, but InstanceModels is still empty at this
            // point, so only the cached flag changes.
            this.IsMainNode = isMainNode;
        }

        /// <summary>
        /// Retrieves an instance model for a given server
        /// </summary>
        /// <param name="instanceId">Instance ID.</param>
        /// <returns>Instance model.</returns>
        public IInstanceModel GetInstanceModel(string instanceId)
        {
            return this.GetInstanceModel(instanceId, null);
        }

        /// <summary>
        /// Retrieves an instance model for a given server
        /// </summary>
        /// <param name="instanceId">Instance ID.</param>
        /// <param name="configuration">The configuration.</param>
        /// <returns>Instance model.</returns>
        public IInstanceModel GetInstanceModel(string instanceId, IBatchConfiguration configuration = null)
        {
            lock (this.lockObject)
            {
                // A cached model is kept when no configuration is given or when the given one
                // equals its stored configuration; any other configuration reloads it and replaces
                // the entry.
                if (this.InstanceModels.TryGetValue(instanceId, out IInstanceModel currentInstanceState))
                {
                    // If the stored instance model does not match this config, refresh it.
                    if (configuration == null || (configuration != null && configuration.Equals(this.InstanceModels[instanceId].ConfigCanBeNull)))
                    {
                        // Use the stored instance model
                        return this.InstanceModels[instanceId];
                    }
                    else
                    {
                        // A model reloaded for a changed configuration does not get the node flag,
                        // server GUID or saved run state reapplied here; only first-time loads
                        // below do.
                        var instanceModel = this.LoadInstanceModel(instanceId, configuration);
                        this.InstanceModels[instanceId] = instanceModel;
                        return this.InstanceModels[instanceId];
                    }
                }

                var model = this.LoadInstanceModel(instanceId, configuration);

                this.InstanceModels[instanceId] = model;
                this.InstanceModels[instanceId].State.IsMainNode = this.IsMainNode;
                this.InstanceModels[instanceId].State.ServerGuid = this.ServerGuid;

                // Only the main node restores the run state saved by SaveRunStates and clears the
                // saved copy, so the restore happens once per load. Other nodes keep whatever run
                // state the loaded model has.
                if (this.IsMainNode)
                {
                    this.InstanceModels[instanceId].State.RunState = this.InstanceModels[instanceId].State.RunStateBeforeAppRestart;
                    this.InstanceModels[instanceId].State.RunStateBeforeAppRestart = RunStateEnum.NotSet;
                    this.InstanceModels[instanceId].State.IndexerCount = 0; // reset in case it somehow got saved.
                }

                return this.InstanceModels[instanceId];
            }
        }

        /// <summary>
        /// Loads the instance model with the a given instance ID.
        /// </summary>
        /// <param name="instanceId">The instance id.</param>
        /// <param name="configuration">The specified configuration.</param>
        /// <returns>The loaded instance model.</returns>
        protected IInstanceModel LoadInstanceModel(string instanceId, IBatchConfiguration configuration)
        {

            // The lock is re-entrant for the same thread, so calling this from GetInstanceModel,
            // which already holds it, does not deadlock.
            lock (this.lockObject)
            {
                return this.UpdateInstanceModelConfig(instanceId, configuration);
            }
        }

        /// <summary>
        /// Cancels the running work of every loaded model; the models themselves stay in the
        /// dictionary.
        /// </summary>
        public void CancelBackgroundTasks()
        {
            lock (this.lockObject)
            {
                foreach (string iid in this.InstanceModels.Keys)
                {
                    // cancellationTokenSource can be null during startup.
                    this.InstanceModels[iid].CancellationTokenSource?.Cancel();
                }
            }
        }

        /// <summary>
        /// Moves each model's run state into RunStateBeforeAppRestart and clears the live run
        /// state, so that GetInstanceModel on the main node can restore it after a restart.
        /// </summary>
        public void SaveRunStates()
        {
            lock (this.lockObject)
            {               
                foreach (var iid in this.InstanceModels.Keys)
                {
                    var im = this.InstanceModels[iid];
                    // Only overwrite prior RunState.
                    if (im.State.RunStateBeforeAppRestart == RunStateEnum.NotSet)
                    {
                        im.State.RunStateBeforeAppRestart = im.State.RunState;
                    }
                    im.State.RunState = RunStateEnum.NotSet;
                }
            }
        }

        public abstract IInstanceModel UpdateInstanceModelConfig(string instanceId, IBatchConfiguration configuration);

        public abstract IBatchProcessorService GetHostService();

        public abstract bool RegisterInstanceConcurrentQueue(string concurrentQueueId, List<Processor> processors, TaskQueueSettings taskQueueSettings);

        public abstract Task<bool> UnregisterInstanceConcurrentQueueAsync(string concurrentQueueId, bool destroy = false);
    }

}
