using System;
using MFilesAPI;

namespace CyviRel.BatchProcessor
{
    /// <summary>
    /// Responsible for logging to the event log
    /// </summary>
    public interface IMessageSink
    {
        /// <summary>
        /// Reports a .NET exception and a related object to the event log.
        /// </summary>
        /// <param name="e">The exception.</param>
        /// <param name="objid">The object.</param>
        void ReportException(Exception e, ObjID objid);

        /// <summary>
        /// Reports a diagnostics message to the event log.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="objid">The related object.</param>
        void ReportDiagnosticsMessage(String message, ObjID objid);

        /// <summary>
        /// Logs an event to the event log
        /// </summary>
        /// <param name="objVer">The object</param>
        /// <param name="reason">The reason (e.g. the name of the class that calls this function)</param>
        void LogEvent(MFilesAPI.ObjectVersion objVer, string reason);

        /// <summary>
        /// Logs an event to the event log
        /// </summary>
        /// <param name="objid">The object</param>
        /// <param name="reason">The reason (e.g. the name of the class that calls this function)</param>
        void LogEvent(ObjID objid, string reason);
    }
}
