namespace SolviVio.Common
{
    /// <summary>
    /// Reports maturity (when a configuration might be published).
    /// </summary>
    public enum MFFeatureFlagMaturity
    {
        /// <summary>
        /// Unknown.
        /// </summary>
        Unspecified,
        /// <summary>
        /// Off.
        /// </summary>
        Off,
        /// <summary>
        /// Development stage.
        /// </summary>
        Dev,
        /// <summary>
        /// Alpha stage.
        /// </summary>
        Alpha,
        /// <summary>
        /// Production stage.
        /// </summary>
        Prod
    }
}
