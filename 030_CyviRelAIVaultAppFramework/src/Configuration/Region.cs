namespace CyviRel.AIVaultAppFramework.Configuration
{
    /// <summary>
    /// This enum defines which region does customer have.
    /// </summary>
    public enum Region
    {
        /// <summary>
        /// Undefined is needed - otherwise Europe will be default value and some customer may setup their ADC Configuration incorrectly.
        /// </summary>
        Undefined,

        /// <summary>
        /// Europe
        /// </summary>
        Europe,

        /// <summary>
        /// UnitedStates
        /// </summary>
        UnitedStates,

        /// <summary>
        /// Australia
        /// </summary>
        Australia,

        /// <summary>
        /// Canada
        /// </summary>
        Canada,

        /// <summary>
        /// United Kingdom
        /// </summary>
        UnitedKingdom
    }
}
