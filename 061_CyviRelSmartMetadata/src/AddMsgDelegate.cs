using CyviRel.SimpleLog;

namespace CyviRel.SmartMetadata
{
    /// <summary>
    /// Writes a message at the given verbosity; the provider's AddMsg is handed on in this form.
    /// </summary>
    internal delegate void AddMsgDelegate(string msg, VerbosityOptions verbosity = VerbosityOptions.Debug);
}
