/*
 * Builds InstanceState objects for the IInstanceStateFactory contract.
 */
using MFilesAPI;

namespace CyviRel.BatchProcessor.Components
{
    public class InstanceStateFactory : IInstanceStateFactory<InstanceState>
    {
        public InstanceState Create(Vault vault, string instanceId)
        {
            var instanceState = new InstanceState(vault, instanceId);
            // Replaces the collections that the constructor's RestartTriggered already created, so
            // the result still starts with empty collections.
            instanceState.InitiateCollections();
            return instanceState;
        }
    }
}
