/*
 * Parses one line of the pipe-separated dashboard log format into timestamp, level, logger class,
 * context, message and error fields.
 */
using System;

using NLog;

namespace CyviRel.AIVaultAppFramework.Models
{
    public class LogEntry
    {
        public DateTime Timestamp { get; private set; }

        public LogLevel Level { get; private set; }

        public string Class { get; private set; }

        public string Context { get; private set; }

        public string Message { get; private set; }

        public string Error { get; private set; }

        private LogEntry() { }

        public static LogEntry FromString(string logMessage)
        {
            if(logMessage == null)
                throw new ArgumentNullException(nameof(logMessage));


            var entry = new LogEntry();

            // The split yields at most six pieces, so any '|' after the fifth separator stays in
            // the error text. Missing trailing pieces leave their properties at default values.
            var parts = logMessage.Split(new[] { '|' }, 6);

            // The timestamp must match the exact format, with four fractional digits in the
            // invariant culture, or ParseExact throws.
            if(parts.Length > 0)
                entry.Timestamp = DateTime.ParseExact(parts[0], "yyyy'-'MM'-'dd' 'HH':'mm':'ss'.'ffff", System.Globalization.CultureInfo.InvariantCulture);
            if(parts.Length > 1)
                entry.Level = LogLevel.FromString(parts[1]);
            if(parts.Length > 2)
                entry.Class = parts[2];
            if(parts.Length > 3)
                entry.Context = parts[3];
            if(parts.Length > 4)
                entry.Message = parts[4];
            if(parts.Length > 5)
                entry.Error = parts[5];

            return entry;
        }
    }
}
