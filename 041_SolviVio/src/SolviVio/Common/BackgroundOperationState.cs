namespace SolviVio.Common
{
    /// <summary>
    /// State of a background operation.
    /// </summary>
    public enum BackgroundOperationState
    {
        /// <summary>
        /// Idle.
        /// </summary>
        Idle = 0,
        /// <summary>
        /// Waiting.
        /// </summary>
        Waiting = 1,
        /// <summary>
        /// Running.
        /// </summary>
        Running = 2,
        // Other names callers use for the members above.
        Stopped = Idle
    }
}
