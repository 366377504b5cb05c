using System;
using System.Linq;
using System.Diagnostics;
using CyviRel.SynchronizationProviders;

namespace CyviRel.Synchronization.AzureAD
{
    class Log
    {
        /// <summary>
        /// Write a message to a log
        /// </summary>
        /// <param name="msg">Message to write.</param>
        /// <param name="type">EventLogEntryType. EventLogEntryType.Error, EventLogEntryType.Information, or EventLogEntryType.Warning</param>
        public static void WriteToApplicationLog(string msg, EventLogEntryType type, ISynchronizationStringDictionary pluginConfiguration)
        {
            // Logging is on only when "EnableLogging" is "true" in any letter case; an absent key
            // means off.
            bool logEnabled = pluginConfiguration.Contains("EnableLogging") && pluginConfiguration["EnableLogging"].ToLower().Equals("true") ?
                                   bool.Parse(pluginConfiguration["EnableLogging"])
                                 : false;
            // Errors and warnings are always written; information entries are written only when
            // logging is enabled.
            if (type == EventLogEntryType.Error || type == EventLogEntryType.Warning || logEnabled)
            {
                EventLog log = new EventLog();
                log.Source = "M-Files";
                // The event id differs by entry type. Error is the default, so any type other than
                // Information or Warning also uses the error id.
                long eventId = 0xC0040003;
                if (type == EventLogEntryType.Information)
                {
                    eventId = 0x40004;
                }
                else if (type == EventLogEntryType.Warning)
                {
                    eventId = 0x80040005;
                }
                // Mono's event log takes event ids up to 65535 only; failing to log must not replace
                // the error that is being reported.
                try { log.WriteEvent(new EventInstance(eventId, 0, type), null, msg); } catch (ArgumentException) { }
            }
        }
    }
}
