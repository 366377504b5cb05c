/*
 * Per-target settings that name a vault application, chosen from the options of
 * WellKnownVaultApps, together with the inherited threshold and strategy. The application name
 * also labels the entry in the editor.
 */
using CyviRel.BatchProcessor.Scenarios;
using SolviVio.Configuration;

namespace CyviRel.BatchProcessor.Configuration;

[System.Runtime.Serialization.DataContract]
[JsonConfEditor(NameMember = "vaultApp", UseNonPublicMembers = true)]
public class VaultAppAndStrategySelection : StrategySelection
{
    /// <summary>
    /// Order 1 places it before the threshold and the strategy. It has no initializer, so it stays
    /// null until configured; the editor default applies only in the editor.
    /// </summary>
    [System.Runtime.Serialization.DataMember(Name = "vaultApp", EmitDefaultValue = true, Order = 1)]
    [ValueOptions(typeof(WellKnownVaultApps))]
    [JsonConfEditor(Label = "Vault Application", DefaultValue = "MF_INFO_EXTRACTOR_MATCHER", HelpText = "The name of the vault application to use for the scenario.", TypeEditor = "options", IsRequired = true)]
    [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
    public string VaultAppName { get; set; }

    /// <summary>
    /// Hidden from the editor, so it keeps -1 unless stored configuration or code sets it.
    /// </summary>
    [System.Runtime.Serialization.DataMember(Name = "suggestionRank")]
    [JsonConfEditor(Label = "Suggestion Rank", HelpText = "When multiple suggestions are given from different vault apps on a given property, the application will use this rank to break ties.", Hidden = true, IsRequired = false)]
    [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
    public int SuggestionRank { get; set; } = -1;
}
