/*
 * Keeps one migration instance model per instance id in a dictionary, which also serves as the
 * lock for every operation here. A model is created from a configuration the first time it is
 * requested. If shared named value storage holds a serialized state for that instance, the state
 * is restored into the model and the stored entry is then written back as null.
 * UpdateInstanceModel rebuilds a model from new configuration but keeps the existing state. The
 * host service, once set, is used to count the object indexers of every cached instance.
 */
using A = CyviRel.ExternalConnectors.SmartMigration.BatchProcessor;
using C = CyviRel.ExternalConnectors.SmartMigration.BatchProcessor.Components;
using CyviRel.BatchProcessor;
using System.Collections.Generic;
using CyviRel.BatchProcessor.Configuration;
using CyviRel.BatchProcessor.Components;
using CyviRel.Extensibility.Applications;
using System;
using MFilesAPI;
using System.Web.UI.WebControls;
using CyviRel.ExternalConnectors.SmartMigration.Configuration;

namespace CyviRel.ExternalConnectors.SmartMigration.BatchProcessor
{
    public class InstanceModelManager : IInstanceModelManager
    {
        /// <summary>
        /// Assigned only by SetHostService; stays null until then, and
        /// NumberOfServicesComponentIndexers returns 0 while it is null.
        /// </summary>
        public SmartMigrationMultiService Service { get; private set; }

        public IApplicationContext ApplicationContext { get; private set; }

        /// <summary>
        /// Also used as the lock object, and the locks nest (Get → Load → Create). This works
        /// because Monitor locks are re-entrant on the same thread.
        /// </summary>
        public Dictionary<string, IInstanceModel> InstanceModels { get; set; } = new Dictionary<string, IInstanceModel>();
        internal string queueId;

        public InstanceModelManager(IApplicationContext applicationContext)
        {
            ApplicationContext = applicationContext;
        }

        /// <summary>
        /// Returns the cached model if there is one. Otherwise, with no configuration it returns
        /// null, and with one it loads and caches a new model.
        /// </summary>
        public IInstanceModel GetInstanceModel(string instanceId, IBatchConfiguration configuration = null)
        {
            lock (InstanceModels)
            {
                if (InstanceModels.ContainsKey(instanceId))
                    return InstanceModels[instanceId];
                if (configuration == null)
                    return null;
                var model = LoadInstanceModel(instanceId, configuration);
                // LoadInstanceModel has already stored this model through CreateInstanceModel, so
                // this writes the same reference again.
                InstanceModels[instanceId] = model;
                return InstanceModels[instanceId];
            }
        }

        public void UpdateInstanceModel(string instanceId, IBatchConfiguration configuration)
        {
            lock (InstanceModels)
            {
                // Get the old state from the runner if there is one
                MigrationInstanceState oldState = null;
                // The old state must be read before CreateInstanceModel replaces the dictionary
                // entry; otherwise it would be lost. The cast throws if the cached state is not a
                // MigrationInstanceState.
                if (InstanceModels.ContainsKey(instanceId))
                    oldState = (MigrationInstanceState)InstanceModels[instanceId].State;

                // Create a new instance model from the configuration (without state)
                var newInstanceModel = (C.MigrationInstanceModel)CreateInstanceModel(instanceId, configuration);

                // Use the old state if it existed
                if (oldState != null)
                    newInstanceModel.SetState(oldState);

                // Set triggered based on configuration, and make it run again (if triggered)
                newInstanceModel.State.RestartTriggered();
                // RunState is written after RestartTriggered, so the model holds Undefined
                // afterwards whether or not old state was carried over.
                newInstanceModel.State.RunState = RunStateEnum.Undefined;
            }
        }

        IInstanceModel LoadInstanceModel(string instanceId, IBatchConfiguration configuration)
        {
            C.MigrationInstanceModel model;
            lock (InstanceModels)
            {
                model = (C.MigrationInstanceModel)CreateInstanceModel(instanceId, configuration);
                // The key is "StateOf" plus the id; for instance "A1" it reads "StateOfA1".
                var data = TryGettingSerializedComponentModelFromNvs(instanceId);
                if (data != null)
                {
                    var state = C.InstanceModel<MigrationInstanceState, C.MigrationInstanceStateFactory>.DeserializeState(data);
                    if (state != null)
                    {
                        model.SetState((MigrationInstanceState)state);
                        // The stored entry is cleared only after a non-null state was restored. If
                        // deserialization yields null, the entry is left in storage and the model
                        // keeps the state it was created with.
                        DeleteOldModelFromNvs(instanceId);
                    }
                }
            }
            return model;
        }

        internal IInstanceModel CreateInstanceModel(string instanceId, IBatchConfiguration configuration)
        {
            lock (InstanceModels)
            {
                // The assignment expression both replaces any existing entry for this id and
                // returns the new model.
                return InstanceModels[instanceId] = new C.MigrationInstanceModel(instanceId, this, configuration, ApplicationContext.PermanentVault);
            }
        }

        private const string ComponentClassName = "CyviRel.ExternalConnectors.SmartMigration.BatchProcessor.SmartMigrationComponent";
        /// <summary>
        /// For each cached instance id, it asks the host service for the extension registered under
        /// ComponentClassName for that instance and adds one per object indexer. Instances without
        /// an extension add nothing.
        /// </summary>
        public int NumberOfServicesComponentIndexers()
        {
            int count = 0;
            lock (InstanceModels)
            {
                foreach (var instance in InstanceModels.Keys)
                {
                    if (Service != null)
                    {
                        var instanceModel = InstanceModels[instance];
                        var runner = Service.AccessServiceExtension(ComponentClassName, instance);
                        if (!(runner is null))
                        {
                            foreach (var indexer in runner.ObjectIndexers)
                            {
                                count++;
                            }
                        }
                    }
                }
            }
            return count;
        }

        private string TryGettingSerializedComponentModelFromNvs(string instanceId)
        {
            Vault vault = ApplicationContext.PermanentVault;
            NamedValues namedValues = null;
            try
            {
                // Any exception from reading the storage is treated as "no saved state", so
                // loading continues with a fresh model.
                namedValues = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFSharedNamedValues, "CyviRel.SmartMigration.BatchProcessor");
            }
            catch (Exception)
            {

                return null;
            }
            if (namedValues != null)
            {
                return Convert.ToString(namedValues.Value["StateOf" + instanceId]);
            }
            else return null;
        }

        private void DeleteOldModelFromNvs(string instanceId)
        {
            var namedValues = new NamedValues();
            // Writes null under the same key and namespace that
            // TryGettingSerializedComponentModelFromNvs reads.
            namedValues.Value["StateOf" + instanceId] = null;
            ApplicationContext.PermanentVault.NamedValueStorageOperations.SetNamedValues(MFNamedValueType.MFSharedNamedValues, "CyviRel.SmartMigration.BatchProcessor", namedValues);
        }

        /// <summary>
        /// The null is cast so that the call binds to the SmartMigrationMultiConfiguration
        /// overload. With no configuration, this only returns a cached model or null and never
        /// creates one.
        /// </summary>
        public IInstanceModel GetInstanceModel(string instanceId) => GetInstanceModel(instanceId, (SmartMigrationMultiConfiguration)null);

        public IInstanceModel GetInstanceModel(string instanceId, SmartMigrationMultiConfiguration configuration = null)
        {
            lock (InstanceModels)
            {
                if (InstanceModels.ContainsKey(instanceId))
                    return InstanceModels[instanceId];
                if (configuration == null)
                    return null;
                var model = LoadInstanceModel(instanceId, configuration);
                InstanceModels[instanceId] = model;
                return InstanceModels[instanceId];
            }
        }

        public void SetHostService(IBatchProcessorService batchProcessorService)
        {
            // The cast throws InvalidCastException if the service is not a
            // SmartMigrationMultiService.
            Service = (SmartMigrationMultiService)batchProcessorService;
        }

        IInstanceModel LoadInstanceModel(string instanceId, SmartMigrationMultiConfiguration configuration)
        {
            C.MigrationInstanceModel model;
            lock (InstanceModels)
            {
                model = (C.MigrationInstanceModel)CreateInstanceModel(instanceId, configuration);
                var data = TryGettingSerializedComponentModelFromNvs(instanceId);
                // Here the data is passed to DeserializeState whether or not it is null; the state
                // is applied only when a non-null result comes back.
                var state = C.InstanceModel<MigrationInstanceState, C.MigrationInstanceStateFactory>.DeserializeState(data);
                if (state != null)
                {
                    model.SetState((MigrationInstanceState)state);
                    DeleteOldModelFromNvs(instanceId);
                }
            }
            return model;
        }

        internal IInstanceModel CreateInstanceModel(string instanceId, SmartMigrationMultiConfiguration configuration)
        {
            lock (InstanceModels)
            {
                return InstanceModels[instanceId] = new C.MigrationInstanceModel(instanceId, this, configuration, ApplicationContext.PermanentVault);
            }
        }
        public IBatchProcessorService GetHostService()
        {
            return Service;
        }
    }    
}
