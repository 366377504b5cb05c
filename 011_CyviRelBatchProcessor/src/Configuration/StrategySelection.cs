/*
 * Abstract base for per-target settings shared by property selections and vault-application
 * selections. Threshold is the minimum confidence a finding needs to be applied automatically.
 * Strategy says what to do when more than one finding passes that threshold. The KnownType
 * attributes let the data-contract serializer restore either subclass wherever this base type is
 * declared.
 */
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using SolviVio.Configuration;

namespace CyviRel.BatchProcessor.Configuration;

[System.Runtime.Serialization.DataContract]
[System.Runtime.Serialization.KnownType(typeof(PropertyAndStrategySelection))]
[System.Runtime.Serialization.KnownType(typeof(VaultAppAndStrategySelection))]
public abstract class StrategySelection
{

    /// <summary>
    /// Order 3 serializes this after the threshold (Order 2). It has no initializer, so a new
    /// instance created in code holds the enum's zero value. The ShowAll default comes only from
    /// the editor attribute.
    /// </summary>
    [System.Runtime.Serialization.DataMember(Name = "strategy", IsRequired = false, EmitDefaultValue = true, Order = 3)]
    [JsonConfEditor(Label = "Behavior with Multiple Findings", DefaultValue = MultipleSuggestionsStrategy.ShowAll, HelpText = "Specifies what the application does when it finds more than one value to add with the required confidence rating.")]
    [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
    public MultipleSuggestionsStrategy Strategy { get; set; }

    /// <summary>
    /// Initialized to the same value the editor shows as its default, so instances created in code
    /// and in the editor start out alike.
    /// </summary>
    [System.Runtime.Serialization.DataMember(Name = "threshold", IsRequired = false, EmitDefaultValue = true, Order = 2)]
    [JsonConfEditor(Label = "Confidence Threshold", DefaultValue = ConfidenceThreshold.AcceptOnlyHighConfidence, HelpText = "Each extracted finding has a confidence rating. This setting specifies the minimum rating the finding must have to be automatically added as a value for the selected target property.")]
    [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
    public ConfidenceThreshold Threshold { get; set; } = ConfidenceThreshold.AcceptOnlyHighConfidence;
}
