using System;
using System.Globalization;
using System.IO;
using CyviRel.SimpleLog.Interfaces;

namespace CyviRel.SimpleLog
{
    /// <summary>
    /// A plain text log file: one line per message with its time and verbosity. A log made
    /// without a file writes nothing.
    /// </summary>
    public class Log : ILog
    {
        /// <summary>The size above which a rolling log moves its file aside and starts a new one.</summary>
        private const long MaxLogFileSize = 10 * 1024 * 1024;

        private readonly object sync = new object();

        private readonly VerbosityOptions verbosity;

        /// <summary>A log that writes nothing.</summary>
        public Log()
        {
        }

        /// <summary>A log writing the messages at or above the verbosity to the file.</summary>
        public Log(string logFilename, LogOptions options, VerbosityOptions verbosity)
        {
            this.LogFilename = logFilename;
            this.verbosity = verbosity;
            if (!options.HasFlag(LogOptions.Append) && !string.IsNullOrEmpty(logFilename))
                File.WriteAllText(logFilename, "");
        }

        public string LogFilename { get; }

        /// <summary>When set, a file grown past <see cref="MaxLogFileSize"/> is kept as "&lt;name&gt;.1" and a new one begun.</summary>
        public bool EnableLogRollover { get; set; }

        public void AddMsg(string msg, VerbosityOptions verbosity)
        {
            if (string.IsNullOrEmpty(this.LogFilename) || verbosity < this.verbosity)
                return;

            var line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}",
                DateTime.Now, verbosity, msg, Environment.NewLine);
            lock (this.sync)
            {
                if (this.EnableLogRollover && File.Exists(this.LogFilename) && new FileInfo(this.LogFilename).Length > MaxLogFileSize)
                {
                    var previous = this.LogFilename + ".1";
                    if (File.Exists(previous))
                        File.Delete(previous);
                    File.Move(this.LogFilename, previous);
                }
                File.AppendAllText(this.LogFilename, line);
            }
        }
    }
}
