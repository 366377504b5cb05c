/*
 * Declares an instance's target settings: a validation hook that returns findings for the vault
 * application and operation context, the indexing setup for the vault and each external
 * repository, and which objects to target.
 */
using System.Collections.Generic;
using CyviRel.Extensibility.Framework.Applications;
using SolviVio.Configuration;

namespace CyviRel.BatchProcessor.Configuration.Interfaces
{
    public interface ITargetConfiguration
    {
        /// <summary>
        /// Method for validating the target configuration.
        /// </summary>
        /// <param name="application"></param>
        /// <param name="operationContext"></param>
        /// <returns></returns>
        IEnumerable<SolviVio.Configuration.ValidationFinding> RunCustomValidation(
			VaultApplication application,
			CyviRel.Extensibility.Applications.IOperationContext operationContext);

        IndexingConfiguration VaultConfiguration { get; }
        List<IndexingConfiguration> ExternalRepositories { get; }
		/// <summary>
		/// This resolves to the configuration enum (Unspecified, Managed, Unmanaged or Both), not
		/// an M-Files object type.
		/// </summary>
		ObjectType ObjectType { get; set; }
    }

	
}
