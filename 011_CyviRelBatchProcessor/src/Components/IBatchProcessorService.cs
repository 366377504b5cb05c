/*
 * Contract for the host service that instance models work against. It exposes the object indexers
 * and the instance model manager, takes messages per instance ID, and runs the custom, schema and
 * save-configuration extension methods, each returning a string. It also lists sub-domain
 * configuration commands for an instance and pauses an instance, with an optional pauseDueToError
 * flag that defaults to false.
 */
using System.Collections.Generic;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ObjectIndexer;
using SolviVio.Configuration.Interfaces.Domain;

namespace CyviRel.BatchProcessor.Components
{
    public interface IBatchProcessorService
    {
        ObjectIndexerCollection ObjectIndexers { get; }

        IInstanceModelManager InstanceModelManager { get; set; }

        void AddMsg(string instanceId, string msg);

        string ExecuteCustomExtensionMethod(IOperationContext operationContext, string instanceId, string method, Dictionary<string, object> inputs);

        List<IConfigurationDomainCommand> GetServiceSubDomainCommands(string instanceId);

        string GetSchemaExtensionMethodImpl(IOperationContext operationContext, string instance, Dictionary<string, object> inputs);

        string SaveConfigurationExtensionMethodImpl(IOperationContext operationContext, string instanceId, Dictionary<string, object> inputs);

        void Pause(string instanceId, IInstanceModel currentInstanceModel, string msg, bool pauseDueToError = false);
    }
}
