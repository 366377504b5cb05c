/*
 * A do-nothing context that is also a logger. Every log call is discarded, and BeginLoggingContext
 * and CloneTo each return a fresh EmptyContext. Code can therefore open, nest and dispose contexts
 * without a working log manager.
 */
namespace SolviVio.Configuration.Logging
{
    using System;

    public class EmptyContext : LoggerBase, ILoggingContext
    {
        public ILogger Logger { get; }

        public FormattableString[] Message { get; set; }

        public override ILoggingContext BeginLoggingContext(params FormattableString[] value)
        {
            // The passed strings and any context to clone are ignored, so the new context carries
            // no message.
            return new EmptyContext();
        }

        public override ILoggingContext BeginLoggingContext(ILoggingContext contextToClone, params FormattableString[] value)
        {
            return new EmptyContext();
        }

        public ILoggingContext CloneTo(ILogger logger) => new EmptyContext();

        public void Dispose()
        {
            // no-op
        }

        public override void Log(LogLevel logLevel, params FormattableString[] message)
        {
            // no-op
        }

        public override void Log(Exception exception, LogLevel logLevel, params FormattableString[] message)
        {
            // no-op
        }
    }
}
