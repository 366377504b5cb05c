/*
 * Creates logw loggers through one private factory instance whose LoggingConfiguration is shared
 * by every logger it creates. Registration runs under the factory's lock, and then NLog returns a
 * LogwLogger named after the new target.
 */
using CyviRel.Common.Logging.Logw;
using NLog;
using NLog.Config;
using NLog.Targets;
using System.Collections.Generic;

namespace CyviRel.Common.Logging
{
    /// <summary>
    /// Factory for NLog loggers.
    /// </summary>
    public class NLogLoggers
    {

        #region Factory-specific methods and variables

        object SyncRoot { get; } = new object();

        LoggingConfiguration configuration = new LoggingConfiguration();
       
        Dictionary<string, Target> targets = new Dictionary<string, Target>();
        
        NLogLoggers() {}
        static NLogLoggers factory = new NLogLoggers();

        /// <summary>
        /// Creates <see cref="LogwLogger"/>.
        /// </summary>
        public static LogwLogger CreateLogwLogger(string module, string additionalContext)
        {
            string name;
            lock (factory.SyncRoot)
            {
                // NOTE: This also updates factory.configuration
                name = LogwTarget.RegisterForModule(factory.configuration, module, additionalContext);
            }
            // The logger name equals the target and rule name, which LogwLogger.Dispose relies on
            // to remove both.
            return (LogwLogger)LogManager.GetLogger(name, typeof(LogwLogger));
        }

        #endregion

    }
}
