/*
 * Declares the logging calls the predictor uses, with separate log and dashboard verbosities.
 */
using CyviRel.ServerBackends.Common.Utils;
using CyviRel.SimpleLog;

namespace CyviRel.SmartMetadata
{
    /// <summary>
    /// A wrapper for the logging capabilities of an app.
    /// </summary>
    public interface IMetadataPredictorLogger
    {
        void AddMsg(string msg, VerbosityOptions logVerbosity = VerbosityOptions.Info);
        /// <summary>
        /// A two-argument call such as AddMsg(msg, VerbosityOptions.Error) binds to the overload
        /// above, because C# prefers the candidate that needs no default values. This overload is
        /// chosen only when dashboardVerbosity is passed.
        /// </summary>
        void AddMsg(string msg, VerbosityOptions logVerbosity, VerbosityOptions dashboardVerbosity = VerbosityOptions.Info);
        void AddExceptionMsg(string msg, System.Exception exception, VerbosityOptions logVerbosity = VerbosityOptions.Error, VerbosityOptions dashboardVerbosity = VerbosityOptions.Error);
        void DisplayNetworkErrors(NetworkTestResults result);
    }
}
