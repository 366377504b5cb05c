using System;

namespace SolviVio.Configuration.Logging
{
    /// <summary>
    /// Represents a context for writing log messages.
    /// </summary>
    public interface ILoggingContext
        : ILogger, IDisposable
    {
        /// <summary>
        /// The <see cref="Logger"/> related to this context.
        /// </summary>
        ILogger Logger { get; }

        /// <summary>
        /// The message for this context.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This is an array, so that children may insert additional messages
        /// (such as exception messages) in to the log stream. Children should
        /// be careful to return a <see cref="IDisposable"/> that resets this
        /// back to the original after the child context is disposed.
        /// </para>
        /// </remarks>
        FormattableString[] Message { get; set; }

        /// <summary>
        /// Helper function that returns a clone of this logger context with another logger.
        /// </summary>
        /// <param name="logger">The logger to re-target </param>
        /// <returns>A <see cref="ILoggingContext"/> with the new logger.</returns>
        ILoggingContext CloneTo(ILogger logger);
    }
}
