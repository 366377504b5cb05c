namespace SolviVio.Module.ConfigurationUpgrader
{
    using System.Collections.Generic;

    /// <summary>
    /// Result of a single configuration upgrade step.
    /// </summary>
    public interface IConfigurationUpgradeActionResult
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
        /// Upgrade details.
        /// </summary>
        IEnumerable<UpgradeDetail> Details { get; set; }

        /// <summary>
        /// Reason of the failure.
        /// </summary>
        string FailureReason { get; set; }
    }
}
