/*
 * A logger that discards everything. Both Log overloads do nothing, and both context overloads
 * return a new EmptyContext, ignoring the messages and any context to clone. LogManager hands it
 * out while no ILogManager is set.
 */
namespace SolviVio.Configuration.Logging
{
    using System;

    public class NullLogger : LoggerBase
    {
        public override ILoggingContext BeginLoggingContext(params FormattableString[] value)
        {
            return new EmptyContext();
        }
        
        public override ILoggingContext BeginLoggingContext(ILoggingContext contextToClone, params FormattableString[] value)
        {
            return new EmptyContext();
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
