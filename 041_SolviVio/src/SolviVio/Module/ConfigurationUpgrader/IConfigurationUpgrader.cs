namespace SolviVio.Module.ConfigurationUpgrader
{
    using MFilesAPI;

    /// <summary>
    /// Upgrades configurations by running registered actions.
    /// </summary>
    public interface IConfigurationUpgrader
    {
        /// <summary>
        /// Returns the registered upgrade actions.
        /// </summary>
        /// <returns>Upgrade actions.</returns>
        IConfigurationUpgradeAction[] GetUpgradeActions();

        /// <summary>
        /// Registers an upgrade action.
        /// </summary>
        /// <param name="action">Upgrade action.</param>
        void RegisterAction(IConfigurationUpgradeAction action);

        /// <summary>
        /// Upgrades the configuration.
        /// </summary>
        /// <param name="vault">Vault.</param>
        /// <param name="configJson">Configuration JSON.</param>
        /// <returns>Upgrade results.</returns>
        IConfigurationUpgradeResults Upgrade(Vault vault, string configJson);
    }
}
