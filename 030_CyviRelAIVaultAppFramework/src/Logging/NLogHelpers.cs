/*
 * Extension helpers that bridge the library's logging types and NLog. They map log levels, rewrite
 * message arrays in place, and copy a log event without its leading prefix.
 */
using SolviVio.Configuration.Logging;
using SolviVio.Configuration.Logging.Targets;
using NLog.Targets;
using System;
using System.Runtime.CompilerServices;

namespace CyviRel.AIVaultAppFramework.Logging
{
    public static class NLogHelpers
    {
        internal static NLog.LogLevel ToNLogLevel(this SolviVio.Configuration.Logging.LogLevel logLevel)
        {
            // A one-to-one mapping of seven levels; any other value throws
            // NotImplementedException.
            switch (logLevel)
            {
                case LogLevel.Trace:
                    return NLog.LogLevel.Trace;
                case LogLevel.Debug:
                    return NLog.LogLevel.Debug;
                case LogLevel.Info:
                    return NLog.LogLevel.Info;
                case LogLevel.Warn:
                    return NLog.LogLevel.Warn;
                case LogLevel.Error:
                    return NLog.LogLevel.Error;
                case LogLevel.Fatal:
                    return NLog.LogLevel.Fatal;
                case LogLevel.Off:
                    return NLog.LogLevel.Off;
                default:
                    throw new NotImplementedException(string.Format("Log level not implemented", logLevel));
            }
        }

        /// <summary>
        /// Mutates the caller's array: each entry is rendered with ToString and replaced after the
        /// text substitution.
        /// </summary>
        internal static void Replace(this FormattableString[] messages, string target, string replacement)
        {
            for(var i = 0; i < messages.Length; i++)
            {
                var newMessage = messages[i].ToString();
                newMessage = newMessage.Replace(target, replacement);
                // The text becomes an argument of a fixed "{0}" format, so braces in it are not
                // read as placeholders when it is formatted again.
                messages[i] = FormattableStringFactory.Create("{0}", newMessage);
            }
        }

        /// <summary>
        /// A copy of the event whose message lacks the leading prefix, for a layout to render; the
        /// event itself is shared with the other targets and stays as it is.
        /// </summary>
        internal static NLog.LogEventInfo WithoutPrefix(this NLog.LogEventInfo logEvent, string prefix)
        {
            // Assumes the formatted message starts with the prefix; a message shorter than the
            // prefix makes Substring throw. The null parameters keep the text from being formatted
            // again, and the timestamp is copied so the copy does not get its own creation time.
            var copy = new NLog.LogEventInfo(logEvent.Level, logEvent.LoggerName, logEvent.FormatProvider,
                logEvent.FormattedMessage.Substring(prefix.Length), null, logEvent.Exception) { TimeStamp = logEvent.TimeStamp };
            // Properties go into the copy's own collection, so adding or replacing one on the copy
            // leaves the original event unchanged.
            if (logEvent.HasProperties) foreach (var p in logEvent.Properties) copy.Properties[p.Key] = p.Value;
            if (logEvent.HasStackTrace) copy.SetStackTrace(logEvent.StackTrace, logEvent.UserStackFrameNumber);
            // Caller details are carried over so layouts that render the call site still have
            // them.
            copy.SetCallerInfo(logEvent.CallerClassName, logEvent.CallerMemberName, logEvent.CallerFilePath, logEvent.CallerLineNumber);
            return copy;
        }
    }
}
