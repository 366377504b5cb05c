using System;

namespace SolviVio.Configuration.Logging
{
    /// <summary>
    /// Describes a logger that supports having its output wrapped for log File
    /// Customizations.
    /// </summary>
    public interface IWrappableLogger
        : ILogger
    {
        /// <summary>
        /// Logs the message, but instead of logging that it was
        /// logged from this code, report it as being logged from the
        /// <paramref name="wrapper"/>.
        /// </summary>
        /// <param name="wrapper">The code that would like to wrap this call.</param>
        /// <param name="exception">An optional exception to log.</param>
        /// <param name="logLevel">The level of the log.</param>
        /// <param name="message">One or more messages to write.</param>
        void Log(Type wrapper, Exception exception, LogLevel logLevel, params FormattableString[] message);
    }
}
