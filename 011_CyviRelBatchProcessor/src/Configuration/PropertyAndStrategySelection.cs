/*
 * One target property in a scenario, combined with the inherited confidence threshold and
 * multiple-findings strategy. Property selects the property and also names the entry in the
 * editor. Instruction holds optional free text describing the task, and DefaultValue keeps hidden
 * fallback settings. ToString joins the property and the instruction with dashes.
 */
using CyviRel.BatchProcessor.Scenarios;
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using SolviVio.Configuration;

namespace CyviRel.BatchProcessor.Configuration;

[System.Runtime.Serialization.DataContract]
[JsonConfEditor(NameMember = "property", UseNonPublicMembers = true)]
public class PropertyAndStrategySelection : StrategySelection
{
    [System.Runtime.Serialization.DataMember(Name = "instruction")]
    [TextEditor(Label = "Instruction", IsRequired = false, HelpText = "Write the instruction that specifies a given task. For example, \"Analyze whether the document contains any personally identifiable information.\"")]
    [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
    public string Instruction { get; set; }

    /// <summary>
    /// The three values are joined, and the trailing null becomes an empty element. For example,
    /// property "P" with no instruction gives "P-null-", so the result always ends with a dash.
    /// </summary>
    public override string ToString()
    {
        return string.Join("-", Property?.ToString() ?? "null", Instruction ?? "null", null);
    }

    /// <summary>
    /// Required and initialized to an empty identifier, so ToString normally prints the identifier
    /// rather than "null".
    /// </summary>
    [System.Runtime.Serialization.DataMember(Name = "property")]
    [MFPropertyDef]
    [JsonConfEditor(Label = "Property", HelpText = "Select the property for further configuration.", TypeEditor = "MFPropertyDefReference", IsRequired = true)]
    [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
    public MFIdentifier Property { get; set; } = new MFIdentifier();

    /// <summary>
    /// Hidden in the editor but still serialized under "defaultValue". It starts as a new object,
    /// so it is never null after construction.
    /// </summary>
    [System.Runtime.Serialization.DataMember(Name = "defaultValue", IsRequired = false)]
    [JsonConfEditor(Label = "Default Values", IsRequired = false, Hidden = true, HelpText = "If no value is discovered, batch processing uses the default values that you specify here.")]
    [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
    public DefaultValueSelection DefaultValue { get; set; } = new DefaultValueSelection();
}
