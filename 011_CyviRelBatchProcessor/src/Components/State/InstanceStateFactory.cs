/*
 * Builds a CommonInstanceState for a vault and instance id; its collections are empty and its
 * scenario states are not yet assigned.
 */
using CyviRel.BatchProcessor.Components.Interfaces;
using MFilesAPI;

namespace CyviRel.BatchProcessor.Components.State;

public class InstanceStateFactory : IInstanceStateFactory<CommonInstanceState>
{
    public CommonInstanceState Create(Vault vault, string instanceId)
    {
        var state = new CommonInstanceState(vault, instanceId);
        state.InitiateCollections();
        return state;
    }
}
