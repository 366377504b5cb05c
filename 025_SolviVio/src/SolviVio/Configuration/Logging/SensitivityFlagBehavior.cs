namespace SolviVio.Configuration.Logging
{
    /// <summary>
    /// Behavior of how to determine if a category meets the sensitivity requirement
    /// </summary>
    public enum SensitivityFlagBehavior
    {
        /// <summary>
        /// Undefined behavior.
        /// </summary>
        Undefined,

        /// <summary>
        /// All log sensitivity flags have to be present.
        /// </summary>
        All,

        /// <summary>
        /// At least one flag has to be present.
        /// </summary>
        Any
    }
}
