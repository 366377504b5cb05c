using CyviRel.BatchProcessor.Components.State;
using MFilesAPI;

namespace CyviRel.BatchProcessor.Components.Interfaces
{
	/// <summary>
	/// Batch Processor State factory
	/// </summary>
	/// <typeparam name="T">Pattern implementations e.g. <see cref="InstanceState"/></typeparam>
	public interface IInstanceStateFactory<out T>
    {
        /// <summary>
        /// Builds the state for one instance; the instance id keeps each instance's saved state
        /// separate in the vault.
        /// </summary>
        T Create(Vault vault, string instanceId);
    }

}
