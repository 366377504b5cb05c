/*
 * Lets callers log, or open a logging context, with a composite format string and separate
 * arguments instead of a FormattableString. Each overload packs the format and arguments into one
 * FormattableString and forwards it to the matching ILogger method. The per-level Format methods
 * fix the LogLevel and pass a null exception where none is given. All logging goes through one
 * private helper, which ignores a null logger and, for an IWrappableLogger, also hands over this
 * class's type.
 */
namespace SolviVio.Configuration.Logging
{
    using System;
    using System.Linq;
    using System.Runtime.CompilerServices;

    public static class ILoggerExtensionMethods
    {
        /// <summary>
        /// Because firstArg is a separate parameter, these overloads need at least one argument.
        /// For example, the format "{0} of {1}" with firstArg 3 and otherArgs [5] gets the
        /// arguments [3, 5].
        /// </summary>
        private static FormattableString CreateFormattableString(string format, object firstArg, params object[] otherArgs)
        {
            // Prepend puts firstArg at index 0, ahead of otherArgs in their given order.
            return FormattableStringFactory.Create(format, otherArgs.Prepend(firstArg).ToArray());
        }
        
        // Overloads for ILogger.BeginLoggingContext(FormattableString) method that add support for formattable strings.

        public static ILoggingContext BeginLoggingContextFormat(this ILogger logger, string format, object firstArg, params object[] otherArgs)
        {
            // The formatted string becomes the single message of the new context.
            return logger.BeginLoggingContext(CreateFormattableString(format, firstArg, otherArgs));
        }
        
        /// <summary>
        /// The context to clone is passed through unchanged, together with the formatted string.
        /// </summary>
        public static ILoggingContext BeginLoggingContextFormat(this ILogger logger, ILoggingContext contextToClone, string format, object firstArg, params object[] otherArgs)
        {
            return logger.BeginLoggingContext(contextToClone, CreateFormattableString(format, firstArg, otherArgs));
        }

        // Overloads for ILogger.Log(LogLevel, FormattableString) method that add support for formattable strings.

        private static void InternalLog(this ILogger logger, Exception exception, LogLevel logLevel, string format, object firstArg, params object[] otherArgs)
        {
            // Extension methods can be called on a null receiver, so a missing logger makes the
            // call a silent no-op instead of throwing.
            if (logger == null) return;
            var formattableString = CreateFormattableString(format, firstArg, otherArgs);
            // An IWrappableLogger gets typeof(ILoggerExtensionMethods) as an extra first argument.
            // Any other logger gets only the exception, the level and the message.
            if (logger is IWrappableLogger wrappableLogger)
            {
                wrappableLogger.Log(typeof(ILoggerExtensionMethods), exception, logLevel, formattableString);
            }
            else
            {
                logger.Log(exception, logLevel, formattableString);
            }
        }
        
        public static void LogFormat(this ILogger logger, LogLevel logLevel, string format, object firstArg, params object[] otherArgs)
        {
            // Here default is a null Exception, so the entry is logged without an exception.
            InternalLog(logger, default, logLevel, format, firstArg, otherArgs);
        }

        public static void LogFormat(this ILogger logger, Exception exception, LogLevel logLevel, string format, object firstArg, params object[] otherArgs)
        {
            InternalLog(logger, exception, logLevel, format, firstArg, otherArgs);
        }

        /// <summary>
        /// This method and the five after it each fix one level, Trace through Fatal, and pass no
        /// exception.
        /// </summary>
        public static void TraceFormat(this ILogger logger, string format, object firstArg, params object[] otherArgs)
        {
            InternalLog(logger, default, LogLevel.Trace, format, firstArg, otherArgs);
        }

        public static void DebugFormat(this ILogger logger, string format, object firstArg, params object[] otherArgs)
        {
            InternalLog(logger, default, LogLevel.Debug, format, firstArg, otherArgs);
        }

        public static void InfoFormat(this ILogger logger, string format, object firstArg, params object[] otherArgs)
        {
            InternalLog(logger, default, LogLevel.Info, format, firstArg, otherArgs);
        }

        public static void WarnFormat(this ILogger logger, string format, object firstArg, params object[] otherArgs)
        {
            InternalLog(logger, default, LogLevel.Warn, format, firstArg, otherArgs);
        }

        public static void ErrorFormat(this ILogger logger, string format, object firstArg, params object[] otherArgs)
        {
            InternalLog(logger, default, LogLevel.Error, format, firstArg, otherArgs);
        }

        public static void FatalFormat(this ILogger logger, string format, object firstArg, params object[] otherArgs)
        {
            InternalLog(logger, default, LogLevel.Fatal, format, firstArg, otherArgs);
        }

        /// <summary>
        /// These six mirror the ones above, but they forward the given exception to InternalLog.
        /// </summary>
        public static void TraceFormat(this ILogger logger, Exception exception, string format, object firstArg, params object[] otherArgs)
        {
            InternalLog(logger, exception, LogLevel.Trace, format, firstArg, otherArgs);
        }

        public static void DebugFormat(this ILogger logger, Exception exception, string format, object firstArg, params object[] otherArgs)
        {
            InternalLog(logger, exception, LogLevel.Debug, format, firstArg, otherArgs);
        }

        public static void InfoFormat(this ILogger logger, Exception exception, string format, object firstArg, params object[] otherArgs)
        {
            InternalLog(logger, exception, LogLevel.Info, format, firstArg, otherArgs);
        }

        public static void WarnFormat(this ILogger logger, Exception exception, string format, object firstArg, params object[] otherArgs)
        {
            InternalLog(logger, exception, LogLevel.Warn, format, firstArg, otherArgs);
        }

        public static void ErrorFormat(this ILogger logger, Exception exception, string format, object firstArg, params object[] otherArgs)
        {
            InternalLog(logger, exception, LogLevel.Error, format, firstArg, otherArgs);
        }

        public static void FatalFormat(this ILogger logger, Exception exception, string format, object firstArg, params object[] otherArgs)
        {
            InternalLog(logger, exception, LogLevel.Fatal, format, firstArg, otherArgs);
        }
    }
}
