using CyviRel.ExternalConnectors.SmartMigration.BatchProcessor.Components;
using MFilesAPI;

namespace CyviRel.ExternalConnectors.SmartMigration.BatchProcessor.Components
{
    /// <summary>
    /// A factory for creating an instance of the migration instance state.
    /// </summary>
    public class MigrationInstanceStateFactory : CyviRel.BatchProcessor.Components.IInstanceStateFactory<MigrationInstanceState>
    {
        /// <summary>
        /// Constructs a new migration instance state.
        /// </summary>
        /// <param name="instanceId">An instance identifier.</param>
        /// <returns>The data model for a new instance.</returns>
        public MigrationInstanceState Create(Vault vault, string instanceId)
        {
            var state = new MigrationInstanceState(vault, instanceId);

            // The collections are filled before the state is returned, so callers can add to them
            // at once.
            state.InitiateCollections();

            return state;
        }
    }
   
}
