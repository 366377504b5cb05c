/*
 * Contract for target settings: custom validation that yields findings for an application and
 * operation context, indexing configurations for external repositories, and the object type to
 * work on.
 */
using CyviRel.BatchProcessor.Scenarios;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using SolviVio.Configuration;
using System.Collections.Generic;

namespace CyviRel.BatchProcessor.Configuration
{
    public interface ITargetConfiguration
    {
        IEnumerable<ValidationFinding> RunCustomValidation(VaultApplication application, IOperationContext operationContext);
        List<IIndexingConfiguration> ExternalRepositories { get; }
        ObjectType ObjectType { get; set; }
    }
}
