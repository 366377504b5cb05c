namespace SolviVio.Placeholders
{
    using System;

    /// <summary>
    /// Provides a flags to control placeholder issue handling behavior.
    /// </summary>
    [Flags]
    internal enum ExpansionIssueBehavior
    {
        /// <summary>
        /// No issue handling.
        /// </summary>
        None = 0,

        /// <summary>
        /// An exception is thrown at the first exception occurred.
        /// </summary>
        ThrowImmediateException = 1,
        /// <summary>
        /// An exception is thrown if any exception was occurred. 
        /// </summary>
        ThrowMergedException = 2,
    }
}
