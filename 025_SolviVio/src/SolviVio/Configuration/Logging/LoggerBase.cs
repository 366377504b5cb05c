/*
 * Base for ILogger implementations. Subclasses supply the two Log overloads and the two
 * BeginLoggingContext overloads. This class adds one shortcut per level, Trace through Fatal, both
 * with and without an exception. Each shortcut passes its message array straight to the matching
 * Log overload, so level filtering and formatting are left entirely to the subclass.
 */
namespace SolviVio.Configuration.Logging
{
    using System;
    
    public abstract class LoggerBase : ILogger
    {
        public abstract ILoggingContext BeginLoggingContext(params FormattableString[] value);
        
        public abstract ILoggingContext BeginLoggingContext(ILoggingContext contextToClone, params FormattableString[] value);
        
        public abstract void Log(LogLevel logLevel, params FormattableString[] message);

        public abstract void Log(Exception exception, LogLevel logLevel, params FormattableString[] message);

        /// <summary>
        /// Several FormattableStrings given here travel as a single array in one Log call; nothing
        /// is merged or checked at this level.
        /// </summary>
        public void Trace(params FormattableString[] message)
        {
            Log(LogLevel.Trace, message);
        }

        public void Debug(params FormattableString[] message)
        {
            Log(LogLevel.Debug, message);
        }

        public void Info(params FormattableString[] message)
        {
            Log(LogLevel.Info, message);
        }

        public void Warn(params FormattableString[] message)
        {
            Log(LogLevel.Warn, message);
        }

        public void Error(params FormattableString[] message)
        {
            Log(LogLevel.Error, message);
        }
        
        public void Fatal(params FormattableString[] message)
        {
            Log(LogLevel.Fatal, message);
        }

        /// <summary>
        /// A null exception passed to these overloads still reaches Log(Exception, ...) as null; it
        /// does not switch to the overload without an exception.
        /// </summary>
        public void Trace(Exception exception, params FormattableString[] message) => Log(exception, LogLevel.Trace, message);

        public void Debug(Exception exception, params FormattableString[] message) => Log(exception, LogLevel.Debug, message);

        public void Info(Exception exception, params FormattableString[] message) => Log(exception, LogLevel.Info, message);

        public void Warn(Exception exception, params FormattableString[] message) => Log(exception, LogLevel.Warn, message);

        public void Error(Exception exception, params FormattableString[] message) => Log(exception, LogLevel.Error, message);

        public void Fatal(Exception exception, params FormattableString[] message) => Log(exception, LogLevel.Fatal, message);
    }
}
