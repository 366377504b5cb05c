namespace SolviVio.Module.ConfigurationUpgrader
{
    /// <summary>
    /// Specifies the result state of the configuration upgrade.
    /// </summary>
    public enum UpgradeState
    {
        /// <summary>
        /// Upgrade result states run from no upgrade needed, through another stage still pending,
        /// to success, failure and fatal failure.
        /// </summary>
        NotRequired,
        Required, // usually to identify multistage upgrades.
        Succeeded,
        Failed,
        Fatal
    }
}
