/*
 * Contract for the top-level application. It exposes the application context, its services, the
 * detected .NET Framework version and a string-keyed map of jobs already scheduled. It also
 * formats object IDs as strings, broadcasts indexer reset or refresh, and has initialize and
 * uninitialize hooks.
 */
using System.Collections.Generic;
using CyviRel.Extensibility.Applications;
using MFilesAPI;

namespace CyviRel.BatchProcessor
{
    public interface IBatchProcessorApplication
    {
        IApplicationContext ApplicationContext { get; }

        Dictionary<string, HashSet<string>> JobsAlreadyScheduled { get; }

        IEnumerable<IService> Services { get; }

        string GetObjIdAsString(ObjID objId);

        void BroadcastResetAndRefreshIndexers(string instanceId, bool notifyEmptyObjectsSet = false);

        void BroadcastRefreshIndexers();

        void Initialize(IOperationContext operationContext, IApplicationContext applicationContext);

        void Uninitialize(IOperationContext operationContext, IApplicationContext applicationContext);

        CyviRel.Extensibility.Framework.Utilities.DotNetFrameworkDetection.DotNetVersion InstalledDotNetFrameworkVersion { get; }
    }
}
