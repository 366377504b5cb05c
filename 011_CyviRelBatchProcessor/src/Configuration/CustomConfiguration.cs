/*
 * Serializable holder for an advanced, custom scenario. It stores one parametrized analysis
 * specification, followed by the batch actions to run on the suggested metadata. Only vault
 * administrators can change either one. Both start out as new objects, so neither is null after
 * construction. Its validation hook adds no findings of its own.
 */
using System.Collections.Generic;
using SolviVio.Configuration;

namespace CyviRel.BatchProcessor.Configuration;

/// <summary>
/// As a data contract, only the members marked DataMember are serialized, under the given names.
/// Order 12 and 14 place the analysis before the actions.
/// </summary>
[System.Serializable]
[System.Runtime.Serialization.DataContract]
public class CustomConfiguration
{
    /// <summary>
    /// An iterator that yields nothing for any input, so callers always get an empty sequence, and
    /// neither argument is read.
    /// </summary>
    public IEnumerable<ValidationFinding> RunCustomValidation(CyviRel.Extensibility.Framework.Applications.VaultApplication application, CyviRel.Extensibility.Applications.IOperationContext operationContext)
    {
        yield break;
    }

    /// <summary>
    /// Analysis steps.
    /// </summary>
    [System.Runtime.Serialization.DataMember(Name = "parametrizedAnalysisItem", IsRequired = false, Order = 12)]
    [JsonConfEditor(Label = "Analysis Specification", HelpText = "Analysis steps, preceded with case or context-specific input parameters.")]
    [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
    public ObjectAnalyzer.Configuration.ParametrizedAnalysisItem ParametrizedAnalysisItem { get; set; } = new ObjectAnalyzer.Configuration.ParametrizedAnalysisItem();

    /// <summary>
    /// Batch actions to be executed based on found metadata.
    /// </summary>
    [System.Runtime.Serialization.DataMember(Name = "actions", Order = 14)]
    [JsonConfEditor(Label = "Batch Actions", HelpText = "Batch actions to be executed based on the suggested metadata by analysis results.")]
    [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
    public List<ObjectAnalyzer.BatchAction> Actions { get; set; } = new List<ObjectAnalyzer.BatchAction>();
}
