/*
 * Keeps one instance model per instance id in InstanceModels. It creates models from batch
 * configuration and restores their saved state from the vault's named value storage. Every method
 * that touches the dictionary locks on it, and Analyzer locks the same object, so the dictionary
 * also serves as the shared lock. C# locks are re-entrant, so the nested locks in
 * LoadInstanceModel and CreateInstanceModel do not block the calling thread. Saved state is read
 * once and then cleared, and UpdateInstanceModel rebuilds a model while keeping its live state.
 */
using CyviRel.BatchProcessor.Components;
using CyviRel.BatchProcessor.Configuration;
using System;
using System.Collections.Generic;
using CyviRel.Extensibility.Configuration;
using CyviRel.Extensibility.Applications;

namespace CyviRel.Discovery.BatchProcessor.Components
{
    public class InstanceModelManager : CyviRel.BatchProcessor.Components.IInstanceModelManager
    {
        internal Service service;

        private readonly IApplicationContext applicationContext;

        /// <summary>
        /// Keyed by instance id. It is also the lock object for all instance state changes here and
        /// in Analyzer.
        /// </summary>
        public Dictionary<string, IInstanceModel> InstanceModels { get; set; } = new Dictionary<string, IInstanceModel>();

        public InstanceModelManager(Service service, IApplicationContext applicationContext)
        {
            this.service = service;
            this.applicationContext = applicationContext;
        }





        public IInstanceModel GetInstanceModel(string instanceId)
        {
            return this.GetInstanceModel(instanceId, null);
        }

        /// <summary>
        /// Returns the cached model when there is one. An unknown id with no configuration gives
        /// null instead of creating a model.
        /// </summary>
        public IInstanceModel GetInstanceModel(string instanceId, IBatchConfiguration configuration = null)
        {
            lock (this.InstanceModels)
            {
                if (this.InstanceModels.ContainsKey(instanceId))
                {
                    return this.InstanceModels[instanceId];
                }

                

                if (configuration == null)
                {
                    return null;
                }
 
                // LoadInstanceModel has already stored the model under this id, so this assignment
                // writes the same object again.
                this.InstanceModels[instanceId] = this.LoadInstanceModel(instanceId, configuration);
                return this.InstanceModels[instanceId];
            }
        }



        /// <summary>
        /// Replaces the model with one built from the new configuration. Any existing state is
        /// carried over so a running task keeps its progress.
        /// </summary>
        public void UpdateInstanceModel(string instanceId, IBatchConfiguration configuration)
        {
            lock (this.InstanceModels)
            {
                // If instance is currently processing a task, let's store the state before creating a new model.
                IInstanceState state = null;
                if (this.InstanceModels.ContainsKey(instanceId))
                {
                    state = this.InstanceModels[instanceId].State;
                }

                var instanceModel = this.CreateInstanceModel(instanceId, configuration);

                // Update state if we had it.
                if (state != null)
                {
                    // With no previous model, the new model's own fresh state is used instead.
                    instanceModel.State = state;
                }

                // Restart database listeners for the updated instance.
                instanceModel.State.RestartTriggered();

                // Clear ongoing errors (next batch process should try re-processing any storage objects)
                instanceModel.State.RunState = RunStateEnum.Uninitialized;
            }
        }

        private IInstanceModel LoadInstanceModel(string instanceId, IBatchConfiguration configuration)
        {
            IInstanceModel instanceModel;
            lock (this.InstanceModels)
            {
                // CreateInstanceModel already puts the model into the dictionary before any saved
                // state is applied.
                instanceModel = this.CreateInstanceModel(instanceId, configuration);

                // Get the state
                var instanceModelSerialized = this.TryGettingSerializedComponentModelFromNvs(instanceId);
                // Saved state, when present, replaces the fresh state. The stored entry is then
                // removed, so it is restored only once.
                var savedState = InstanceModel<InstanceState, InstanceStateFactory>.DeserializeState(instanceModelSerialized);
                if (savedState != null)
                {
                    instanceModel.State = savedState;

                    // Delete the existing model and save new state
                    DeleteOldModelFromNvs(instanceId);
                }
            }

            return instanceModel;
        }

        /// <summary>
        /// Overwrites any model already stored for the id and also returns the new model.
        /// </summary>
        internal IInstanceModel CreateInstanceModel(string instanceId, IBatchConfiguration configuration)
        {
            lock (this.InstanceModels)
            {
                return this.InstanceModels[instanceId] = new DiscoveryInstanceModel(instanceId, this, configuration, this.applicationContext.PermanentVault);
            }
        }

        /// <summary>
        /// Sums the object indexers of each instance's component. For example, components with 2
        /// and 3 indexers give 5. An instance whose component lookup returns null adds nothing.
        /// </summary>
        public int NumberOfServicesComponentIndexers()
        {
            int numIndexers = 0;
            lock (this.InstanceModels)
            {
                foreach (var instance in this.InstanceModels.Keys)
                {
                    var instanceModel = this.InstanceModels[instance];
                    Component discoveryComponent = (Component)this.service.AccessServiceExtension(ClassNameHelper.ComponentClassName, instance);
                    if (discoveryComponent != null)
                    {
                        foreach (var indexer in discoveryComponent.ObjectIndexers)
                        {
                            numIndexers++;
                        }
                    }
                }
            }

            return numIndexers;
        }

        /// <summary>
        /// State is stored in a namespace named after the component class, under the key "StateOf"
        /// followed by the instance id. Any exception while reading the namespace gives null.
        /// </summary>
        private string TryGettingSerializedComponentModelFromNvs(string instanceId)
        {
            var vault = this.applicationContext.PermanentVault;
            MFilesAPI.NamedValues componentModelNvsValues = null;
            try
            {
                componentModelNvsValues = vault.NamedValueStorageOperations.GetNamedValues(MFilesAPI.MFNamedValueType.MFNamedValueTypeNoAutomaticCache, $"{ClassNameHelper.ComponentClassName}");
            }
            catch (Exception)
            {
                // No values in store for some unknown reason (earlier version had different name for this store)
                return null;
            }


            if (componentModelNvsValues != null)
            {
                return Convert.ToString(componentModelNvsValues[$"StateOf{instanceId}"]);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Writes a null value for this instance's key only, leaving other instances' entries in
        /// the namespace untouched.
        /// </summary>
        private void DeleteOldModelFromNvs(string instanceId)
        {
            MFilesAPI.NamedValues vals = new MFilesAPI.NamedValuesClass();
            vals[$"StateOf{instanceId}"] = null;
            this.applicationContext.PermanentVault.NamedValueStorageOperations.SetNamedValues(MFilesAPI.MFNamedValueType.MFNamedValueTypeNoAutomaticCache, $"{ClassNameHelper.ComponentClassName}", vals);
        }

        public IBatchProcessorService GetHostService()
        {
            return this.service;
        }
        /// <summary>
        /// Throws InvalidCastException if the service is not a Service.
        /// </summary>
        public void SetHostService(IBatchProcessorService batchProcessorService)
        {
            this.service = (Service)batchProcessorService;
        }
    }
}
