using CyviRel.SimpleLog;

namespace CyviRel.ExternalConnectors.SmartClassifier
{
    /// <summary>
    /// Logging contract shared by the add-on's components.
    /// </summary>
    public interface ISmartClassifierLogger
    {
        /// <summary>
        /// Writes a message to both log and adds to dashboard if wanted.
        /// </summary>
        /// <param name="message">Message to add</param>
        /// <param name="verbosityOfThisMsg">Verbosity option to set as log level</param>
        /// <param name="addToDashboard">True if to add to dashboard, false if not</param>
        void AddMsg(string message, VerbosityOptions verbosityOfThisMsg = VerbosityOptions.Error, bool addToDashboard = false);
    }
}
