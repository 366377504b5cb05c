namespace SolviVio.Module.ConfigurationUpgrader
{
    using MFilesAPI;

    /// <summary>
    /// A single configuration upgrade step.
    /// </summary>
    public interface IConfigurationUpgradeAction
    {
        /// <summary>
        /// Summary of the action.
        /// </summary>
        string ActionSummary { get; set; }

        /// <summary>
        /// Upgrades the configuration.
        /// </summary>
        /// <param name="vault">Vault.</param>
        /// <param name="configJson">Configuration JSON.</param>
        /// <returns>Upgrade result.</returns>
        IConfigurationUpgradeActionResult Upgrade(Vault vault, string configJson);

        /// <summary>
        /// Checks whether the configuration needs this upgrade.
        /// </summary>
        /// <param name="vault">Vault.</param>
        /// <param name="configJson">Configuration JSON.</param>
        /// <returns>True if upgrade is required.</returns>
        bool IsUpgradeRequired(Vault vault, string configJson);
    }
}
