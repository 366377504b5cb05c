/*
 * Describes the fallback value written when analysis finds nothing for a property. Term selects
 * the property. DefaultTextValue holds the fallback for text, date and similar properties, and
 * DefaultValue holds it for list-based properties. The class-level value-list attribute ties the
 * item picker of DefaultValue to the list referenced by the "term" member.
 */
using SolviVio.Configuration;
using CyviRel.BatchProcessor.Scenarios;

namespace CyviRel.BatchProcessor.Configuration;

[MFValueList(RefMember = "term", Required = false, AllowEmpty = true)]
public class DefaultValueSelection
{
    /// <summary>
    /// Optional and allowed to be empty, so a configuration may leave the whole selection unset.
    /// </summary>
    [System.Runtime.Serialization.DataMember(Name = "term", IsRequired = false)]
    [JsonConfEditor(Label = "Value List", HelpText = "Select a property that the default value is used for. If you select a property that is a list specify the default value in \"Default Value (Value List)\". If you select a property that is for example text or date specify the default value in \"Default Value (Text)\".", IsRequired = false)]
    [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
    public MFIdentifier Term { get; set; }

    /// <summary>
    /// Has no initializer, so it stays null unless the configuration supplies text.
    /// </summary>
    [System.Runtime.Serialization.DataMember(Name = "defaultTextValue", IsRequired = false)]
    [JsonConfEditor(Label = "Default Value (Text)", IsRequired = false, HelpText = "If no value is discovered, batch processing uses the default value that you specify here.")]
    [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
    public string DefaultTextValue { get; set; }

    /// <summary>
    /// Starts as an empty identifier rather than null, so code reading it does not need a null
    /// check when the stored configuration omits "defaultValue".
    /// </summary>
    [System.Runtime.Serialization.DataMember(Name = "defaultValue", IsRequired = false)]
    [MFValueListItem(AllowEmpty = true)]
    [JsonConfEditor(Label = "Default Value (Value List)", IsRequired = false, HelpText = "If no value is discovered, batch processing uses the default value that you specify here.")]
    [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
    public MFIdentifier DefaultValue { get; set; } = new MFIdentifier();
}
