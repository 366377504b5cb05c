using System;
using System.IO;
using System.Runtime.CompilerServices;
using NLog;

namespace CyviRel.Logging
{
    /// <summary>
    /// The connectors' static logger. Every entry carries the meta flag (meta entries go only to the application
    /// log, see <see cref="MfLogManager"/>) and the calling class and method, which the layouts print.
    /// </summary>
    public static class MfLog
    {
        private static readonly Logger logger = LogManager.GetLogger("MfLog");

        /// <summary>
        /// Callers pass only message and meta. The compiler fills the caller parameters, and
        /// passing them by position would overwrite them.
        /// </summary>
        public static void Trace(string message, bool meta = false, [CallerMemberName] string callerMemberName = null, [CallerFilePath] string callerFilePath = null, [CallerLineNumber] int callerLineNumber = 0)
        {
            Write(LogLevel.Trace, null, message, meta, callerMemberName, callerFilePath, callerLineNumber);
        }

        public static void Debug(string message, bool meta = false, [CallerMemberName] string callerMemberName = null, [CallerFilePath] string callerFilePath = null, [CallerLineNumber] int callerLineNumber = 0)
        {
            Write(LogLevel.Debug, null, message, meta, callerMemberName, callerFilePath, callerLineNumber);
        }

        public static void Info(string message, bool meta = false, [CallerMemberName] string callerMemberName = null, [CallerFilePath] string callerFilePath = null, [CallerLineNumber] int callerLineNumber = 0)
        {
            Write(LogLevel.Info, null, message, meta, callerMemberName, callerFilePath, callerLineNumber);
        }

        public static void Warn(string message, bool meta = false, [CallerMemberName] string callerMemberName = null, [CallerFilePath] string callerFilePath = null, [CallerLineNumber] int callerLineNumber = 0)
        {
            Write(LogLevel.Warn, null, message, meta, callerMemberName, callerFilePath, callerLineNumber);
        }

        /// <summary>
        /// targetSite is filled by CallerMemberName like the other levels' callerMemberName.
        /// </summary>
        public static void Error(Exception exception, string message, bool meta = false, [CallerMemberName] string targetSite = null, [CallerFilePath] string callerFilePath = null, [CallerLineNumber] int callerLineNumber = 0)
        {
            Write(LogLevel.Error, exception, message, meta, targetSite, callerFilePath, callerLineNumber);
        }

        public static void Fatal(string message, bool meta = false, [CallerMemberName] string callerMemberName = null, [CallerFilePath] string callerFilePath = null, [CallerLineNumber] int callerLineNumber = 0)
        {
            Write(LogLevel.Fatal, null, message, meta, callerMemberName, callerFilePath, callerLineNumber);
        }

        private static void Write(LogLevel level, Exception exception, string message, bool meta, string callerMemberName, string callerFilePath, int callerLineNumber)
        {
            // Backslashes are normalised so directories are stripped from Windows paths on any
            // platform, e.g. "C:\src\Foo.cs" gives "Foo". The class is the file name, not the type
            // name.
            var callingClass = string.IsNullOrEmpty(callerFilePath) ? null : Path.GetFileNameWithoutExtension(callerFilePath.Replace('\\', '/'));
            var logEvent = LogEventInfo.Create(level, logger.Name, exception, null, message);
            // Stored as "True" or "False" text, which the layouts and filters see.
            logEvent.Properties["meta"] = meta.ToString();
            logEvent.Properties["callingClass"] = callingClass;
            logEvent.SetCallerInfo(callingClass, callerMemberName, callerFilePath, callerLineNumber);
            // typeof(MfLog) marks this class as the wrapper, so NLog skips its frames if it
            // resolves the call site itself.
            logger.Log(typeof(MfLog), logEvent);
        }
    }
}
