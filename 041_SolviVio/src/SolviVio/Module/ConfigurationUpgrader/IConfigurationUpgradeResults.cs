namespace SolviVio.Module.ConfigurationUpgrader
{
    /// <summary>
    /// Overall result of a configuration upgrade.
    /// </summary>
    public interface IConfigurationUpgradeResults
    {
        /// <summary>
        /// Configuration before the upgrade.
        /// </summary>
        string OriginalJson { get; set; }

        /// <summary>
        /// Configuration after the upgrade.
        /// </summary>
        string UpgradedJson { get; set; }

        /// <summary>
        /// Upgrade state.
        /// </summary>
        UpgradeState State { get; set; }

        /// <summary>
        /// Results of the individual actions.
        /// </summary>
        IConfigurationUpgradeActionResult[] ActionResults { get; set; }
    }
}
