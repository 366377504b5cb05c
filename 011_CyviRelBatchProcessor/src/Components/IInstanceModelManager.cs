/*
 * Contract for keeping instance models in a dictionary keyed by instance ID. It fetches one with
 * or without a batch configuration, updates one from a configuration, counts component indexers
 * and holds a settable host service.
 */
using CyviRel.BatchProcessor.Configuration;
using SolviVio.Configuration;
using MFilesAPI;
using System.Collections.Generic;

namespace CyviRel.BatchProcessor.Components
{
    public interface IInstanceModelManager
    {
        Dictionary<string, IInstanceModel> InstanceModels { get; set; }

        IInstanceModel GetInstanceModel(string instanceId);

        IInstanceModel GetInstanceModel(string instanceId, IBatchConfiguration batchConfiguration);

        int NumberOfServicesComponentIndexers();
        void UpdateInstanceModel(string instanceId, IBatchConfiguration configuration);
        IBatchProcessorService GetHostService();
        void SetHostService(IBatchProcessorService batchProcessorService);
    }
}
