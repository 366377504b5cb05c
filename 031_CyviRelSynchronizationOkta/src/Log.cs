using CyviRel.SynchronizationProviders;
using System;
using System.Diagnostics;
using System.Linq;

namespace CyviRel.Synchronization.Okta
{
    ///<summary>
    /// Logging class
    ///</summary>
    class Log
    {
        /// <summary>
        /// Writes event to the Application log of Windows Event Viewer
        /// </summary>
        /// <param name="msg">Log message</param>
        /// <param name="type">EventLogEntryType</param>
        /// <param name="pluginConfiguration">Plug-in configuration</param>
        public static void WriteToApplicationLog(string msg, EventLogEntryType type, ISynchronizationStringDictionary pluginConfiguration)
        {
            // Logging is enabled only by a case-insensitive "true"; any other value, including a
            // missing key, disables it.
            bool isLogEnabled = pluginConfiguration.Contains("EnableLogging") && pluginConfiguration["EnableLogging"].ToLower().Equals("true") ? bool.Parse(pluginConfiguration["EnableLogging"]) : false;

            // Errors and warnings are always written; information entries only when logging is
            // enabled.
            if ((type == EventLogEntryType.Error) || (type == EventLogEntryType.Warning) || isLogEnabled)
            {
                EventLog log = new EventLog();
                log.Source = "M-Files";

                // Defaults to the error event id; information and warning override it below, so
                // any other entry type is logged with the error id.
                long logEntry = 0xC0040003;

                if (type == EventLogEntryType.Information)
                {
                    logEntry = 0x00040004;
                }

                if (type == EventLogEntryType.Warning)
                {
                    logEntry = 0x80040005;
                }

                var instance = new EventInstance(logEntry, 0, type);
                // The message is passed as the single replacement string of the event's message
                // resource.
                // Mono's event log takes event ids up to 65535 only; failing to log must not replace
                // the error that is being reported.
                try { log.WriteEvent(instance, null, new object[] { msg }); } catch (ArgumentException) { }
            }
        }
    }
}
