/*
 * Generic factory contract that builds a state object of type T from a vault and an instance id.
 */
using MFilesAPI;

namespace CyviRel.BatchProcessor.Components
{
    public interface IInstanceStateFactory<T>
    {
        T Create(Vault vault, string instanceId);
    }
}
